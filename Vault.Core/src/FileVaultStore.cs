namespace Vault.Core;

/// <summary>
/// Keeps the vault as a single file. A revision is the uppercase hex SHA-256 of the file's bytes,
/// so two writes of identical bytes produce the same revision string.
/// </summary>
public sealed class FileVaultStore : IVaultStore
{
    private readonly string filePath;

    public FileVaultStore(string path) => filePath = Path.GetFullPath(path);

    public string Name => filePath;

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        var bytes = await ReadBytesAsync(cancellationToken).ConfigureAwait(false);
        return new VaultSnapshot(bytes, Fingerprint(bytes));
    }

    public async Task<string> WriteAsync(byte[] bytes, string? expectedRevision,
        CancellationToken cancellationToken = default)
    {
        // The exclusive handle on the ".lock" file is held until the method returns. Any other
        // writer that opens that lock file the same way must wait or fail.
        using var _ = new FileStream(filePath + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // A null expected revision means create-only, so an existing vault counts as a conflict.
        if (expectedRevision is null && File.Exists(filePath)) throw new VaultConflictException();
        // The temporary file goes in the vault's own directory, so the final move stays within one
        // directory.
        var temporary = Path.Combine(Path.GetDirectoryName(filePath)!,
            $".pvault-{Guid.NewGuid():N}.tmp");
        var created = false;
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
            {
                // Set once the temporary file exists and cleared after a successful move. The
                // finally block therefore deletes the temporary file only when the write or the
                // move failed.
                created = true;
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                // Flush(true) pushes the bytes to disk before the file takes the vault's name.
                stream.Flush(true);
            }
            if (expectedRevision is null) MoveNewFile(temporary, cancellationToken);
            else await ReplaceCurrentFileAsync(temporary, expectedRevision, cancellationToken).ConfigureAwait(false);
            created = false;
            return Fingerprint(bytes);
        }
        finally
        {
            if (created)
            {
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    private void MoveNewFile(string temporary, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without overwrite, the move fails if the target appeared meanwhile. That case becomes a
        // conflict, and other IO errors propagate.
        try { File.Move(temporary, filePath); }
        catch (IOException) when (File.Exists(filePath)) { throw new VaultConflictException(); }
    }

    private async Task ReplaceCurrentFileAsync(string temporary, string expectedRevision,
        CancellationToken cancellationToken)
    {
        try
        {
            var current = await ReadBytesAsync(cancellationToken).ConfigureAwait(false);
            // A vault that is missing, unreadable by size, or whose hash differs from
            // expectedRevision is reported as a conflict.
            if (Fingerprint(current) != expectedRevision || !File.Exists(filePath))
                throw new VaultConflictException();
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, filePath, overwrite: true);
        }
        catch (FileNotFoundException) { throw new VaultConflictException(); }
        catch (InvalidDataException) { throw new VaultConflictException(); }
    }

    private async Task<byte[]> ReadBytesAsync(CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 8192, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Oversized files are rejected before reading. The read itself is also capped at
        // MaxFileSize.
        if (stream.Length > VaultCipher.MaxFileSize)
            throw new InvalidDataException("Der Tresor überschreitet die maximale Größe von 16 MiB.");
        return await BoundedStream.ReadAsync(stream, VaultCipher.MaxFileSize, cancellationToken)
            .ConfigureAwait(false);
    }

    private static string Fingerprint(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
}
