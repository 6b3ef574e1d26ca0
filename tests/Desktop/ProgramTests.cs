/*
 * Checks that LaunchFile makes a full path from one plain file argument and returns null for an
 * option or no argument.
 */
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class ProgramTests
{
    [Fact]
    public void LaunchFileTakesOnlyAFileArgument()
    {
        Assert.Equal(Path.GetFullPath("tresor.pvault"), Program.LaunchFile(["tresor.pvault"]));
        Assert.Null(Program.LaunchFile(["--windows-start"]));
        Assert.Null(Program.LaunchFile([]));
    }
}
