namespace Vault.Core;

/// <summary>
/// A place that keeps one encrypted vault. The revision of a read is handed back on the next write,
/// so a store can refuse a write over a changed vault with VaultConflictException; null creates a
/// new vault.
/// </summary>
public interface IVaultStore
{
    string Name { get; }

    Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default);

    Task<string> WriteAsync(byte[] bytes, string? expectedRevision, CancellationToken cancellationToken = default);
}
