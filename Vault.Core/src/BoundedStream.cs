/*
 * Reads a stream to its end into one array and throws InvalidDataException once the total would
 * pass the limit. An empty stream yields an empty array.
 */
namespace Vault.Core;

internal static class BoundedStream
{
    public static async Task<byte[]> ReadAsync(Stream stream, int limit, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[Math.Min(8192, limit + 1)];
        while (true)
        {
            var count = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                return buffer.ToArray();
            }
            // The check runs before writing, so with a limit of 10, reads of 6 and then 5 bytes
            // throw at a total of 11.
            if (buffer.Length + count > limit)
            {
                throw new InvalidDataException("Die Datei überschreitet die zulässige Größe.");
            }
            buffer.Write(chunk, 0, count);
        }
    }
}
