using Vault.Core;

namespace Vault.Tests.Core;

public class MasterPasswordTests
{
    [Fact]
    public void EstimateStrengthRanksWeakAndStrongPasswords()
    {
        Assert.Equal(PasswordStrength.Empty, MasterPasswords.EstimateStrength(""));
        Assert.Equal(PasswordStrength.Weak, MasterPasswords.EstimateStrength("passwort1"));
        Assert.Equal(PasswordStrength.Strong, MasterPasswords.EstimateStrength(MasterPasswords.Generate()));
    }
}
