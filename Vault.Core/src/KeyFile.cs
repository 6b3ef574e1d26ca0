/*
 * Reads and creates key files that must hold exactly VaultCipher.KeyFileSize bytes. Creation
 * writes random bytes to a new file, and writing refuses to overwrite an existing path. Temporary
 * key buffers are zeroed after use.
 */
using System.Security.Cryptography;

namespace Vault.Core;

public static class KeyFile
{
    public static async Task<byte[]> ReadAsync(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, VaultCipher.KeyFileSize + 1, FileOptions.Asynchronous);
        await using (stream.ConfigureAwait(false))
        {
            // The spare byte makes an oversized file read KeyFileSize + 1 bytes, so short and long
            // files both fail the equality check.
            var bytes = new byte[VaultCipher.KeyFileSize + 1];
            try
            {
                // The range copies the key into a new array, so zeroing the buffer in finally
                // leaves the returned key intact.
                return await stream.ReadAtLeastAsync(bytes, bytes.Length, false).ConfigureAwait(false) != VaultCipher.KeyFileSize
                    ? throw new InvalidDataException("Die Schlüsseldatei muss genau 32 Bytes enthalten.")
                    : bytes[..VaultCipher.KeyFileSize];
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    public static async Task CreateAsync(string path)
    {
        var bytes = RandomNumberGenerator.GetBytes(VaultCipher.KeyFileSize);
        try
        {
            await WriteNewAsync(path, bytes).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static async Task WriteNewAsync(string path, ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length != VaultCipher.KeyFileSize)
        {
            throw new ArgumentException("Die Schlüsseldatei muss genau 32 Bytes enthalten.");
        }
        var created = false;
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous
            };
            if (!OperatingSystem.IsWindows())
            {
                // On Unix the new file is created readable and writable by its owner only.
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            var stream = new FileStream(path, options);
            await using (stream.ConfigureAwait(false))
            {
                // This is set only after the file has opened, so a CreateNew failure on an
                // existing path never deletes that file, while a failed write removes the partial
                // file once the stream is closed.
                created = true;
                await stream.WriteAsync(bytes).ConfigureAwait(false);
                stream.Flush(true);
            }
        }
        catch
        {
            if (created)
            {
                File.Delete(path);
            }
            throw;
        }
    }
}
