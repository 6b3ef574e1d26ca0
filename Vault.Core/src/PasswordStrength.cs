namespace Vault.Core;

/// <summary>Ordered from weakest to strongest, so callers may compare with &gt;=.</summary>
public enum PasswordStrength
{
    Empty,
    Weak,
    Medium,
    Strong
}
