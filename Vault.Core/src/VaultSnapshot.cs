/*
 * Pairs vault bytes with a revision string and defines an IOException whose message asks the user
 * to reopen the vault before writing.
 */
namespace Vault.Core;

public sealed record VaultSnapshot(byte[] Bytes, string Revision);

public sealed class VaultConflictException : IOException
{
    public VaultConflictException() : base("Am Speicherort liegt bereits ein anderer Tresorstand. Bitte öffne ihn vor dem Weiterschreiben erneut.")
    {}
}
