/*
 * Relays one credential request from a browser extension's native messaging host process to the
 * running desktop instance, over a named pipe restricted to the current user. RunHostAsync runs in
 * the host process. It reads a framed JSON request from stdin, forwards it over the pipe when its
 * origin is canonical, checks the reply and writes it to stdout. ListenAsync runs in the app
 * instance. It serves one pipe client at a time, validates the origin and asks the approve
 * callback for a reply. Both sides find each other through PipeName, so they must run from the
 * same executable path. ReadAsync and WriteAsync share a length-prefixed framing and wipe their
 * buffers afterwards.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Vault.Desktop;

/// <summary>
/// Vermittelt das eigene Vault-Fenster mit der Browser-Erweiterung.
/// Der Browser-Host ist nach Native Messaging ein getrennter Prozess; die
/// berechtigte Vault-Instanz behält daher UI-Thread, Sperrzustand und Secret.
/// </summary>
internal static class BrowserMessaging
{
    internal const string Name = "de.belrenix.browser";
    internal const string ExtensionOrigin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
    internal const string FirefoxExtensionId = "belrenix-browser@belrenix.local";
    internal const string FirefoxHostFile = "browser-host-firefox.json";

    /// <summary>
    /// Caps each frame's JSON payload at 65536 bytes in both directions.
    /// </summary>
    private const int MessageLimit = 64 * 1024;
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>
    /// Hashes the upper-cased executable path with SHA-256 and keeps 12 bytes, giving 24 hex
    /// characters. Installs at different paths therefore use different pipes, while paths that
    /// differ only in case share one.
    /// </summary>
    private static readonly string PipeName = "de.belrenix.browser." + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes((Environment.ProcessPath ?? AppContext.BaseDirectory).ToUpperInvariant()))[..12]);

    /// <summary>
    /// Only an absolute path qualifies, so a bare "browser-host-firefox.json" returns false.
    /// </summary>
    internal static bool IsFirefoxHostManifest(string path) =>
        Path.IsPathFullyQualified(path) &&
        string.Equals(Path.GetFileName(path), FirefoxHostFile, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reduces an https URL to its lower-cased origin, or returns null when the address is
    /// unusable.
    /// </summary>
    internal static string? WebOrigin(string? address)
    {
        // Rejects input that is null, empty, over 4096 characters, not absolute, not https,
        // carrying user info or missing a host.
        if (address is not { Length: > 0 and <= 4096 } ||
            !Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 || uri.Host.Length == 0) return null;
        var host = uri.IdnHost;
        // Trims the IPv6 brackets before adding them back, so they are never doubled.
        if (uri.HostNameType == UriHostNameType.IPv6) host = "[" + host.Trim('[', ']') + "]";
        return uri.IsDefaultPort ? "https://" + host.ToLowerInvariant()
            : $"https://{host.ToLowerInvariant()}:{uri.Port}";
    }

    internal static async Task RunHostAsync()
    {
        await using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();
        // The 85-second budget covers connecting, sending and waiting on the listener, whose own
        // per-request deadline is 75 seconds.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(85));
        Reply reply;
        try
        {
            var request = await ReadAsync<Request>(input, deadline.Token).ConfigureAwait(false);
            var origin = WebOrigin(request.Origin);
            if (origin is null || !string.Equals(request.Origin, origin, StringComparison.Ordinal))
                reply = new Reply("invalid");
            else
            {
                await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Waits at most 1600 ms for a listener; a timeout ends up as "unavailable".
                await pipe.ConnectAsync(1600, deadline.Token).ConfigureAwait(false);
                await WriteAsync(pipe, request, deadline.Token).ConfigureAwait(false);
                reply = await ReadAsync<Reply>(pipe, deadline.Token).ConfigureAwait(false);
                // Die Host-Instanz bleibt ein untrusted Native-Messaging-Prozess:
                // abweichende oder zusätzliche Antwortfelder dürfen nicht bis zur
                // Erweiterung oder auf die Seite gelangen.
                if (reply.Status == "ok" && (!string.Equals(reply.Origin, origin, StringComparison.Ordinal) ||
                                             string.IsNullOrEmpty(reply.Password)))
                    reply = new Reply("invalid");
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException
                                      or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Timeouts, pipe errors and malformed frames all collapse into "unavailable".
            reply = new Reply("unavailable");
        }
        // A reply is written exactly once. Write failures are ignored because nobody remains to
        // report them to.
        try { await WriteAsync(output, reply, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { }
    }

    /// <summary>
    /// The approve callback receives the canonical origin and the per-request token, and returns
    /// the reply to send.
    /// </summary>
    internal static async Task ListenAsync(
        Func<string, CancellationToken, Task<Reply>> approve,
        CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            Request request;
            string? origin;
            Reply response;
            try
            {
                // With one allowed instance and a new server on each pass, the pipe serves one
                // client at a time and is disposed after each exchange.
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(stopping).ConfigureAwait(false);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                // Stopping also cancels this deadline because the two tokens are linked.
                deadline.CancelAfter(TimeSpan.FromSeconds(75));
                request = await ReadAsync<Request>(server, deadline.Token).ConfigureAwait(false);
                origin = WebOrigin(request.Origin);
                response = origin is not null &&
                           string.Equals(request.Origin, origin, StringComparison.Ordinal)
                    ? await approve(origin, deadline.Token).ConfigureAwait(false)
                    : new Reply("invalid");
                await WriteAsync(server, response, deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                           or InvalidDataException or OperationCanceledException)
            {
                if (!stopping.IsCancellationRequested)
                {
                    // Pauses 500 ms after a failure before reopening the pipe. A cancellation
                    // caused by stopping is swallowed, so the loop simply ends.
                    try { await Task.Delay(TimeSpan.FromMilliseconds(500), stopping).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
                }
            }
        }
    }

    /// <summary>
    /// A frame is a 4-byte little-endian signed length followed by that many bytes of UTF-8 JSON.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before allocation, so a header announcing 70000 bytes throws.
        if (length is <= 0 or > MessageLimit) throw new InvalidDataException("Ungültige Browser-Nachricht.");
        var payload = new byte[length];
        try
        {
            await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
            // A literal JSON null also counts as malformed.
            return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new JsonException();
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    private static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        // The message is serialized first, so an oversized one still reaches the finally block and
        // gets wiped.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        try
        {
            if (payload.Length > MessageLimit) throw new InvalidDataException("Die Browser-Nachricht ist zu groß.");
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
            await stream.WriteAsync(header, token).ConfigureAwait(false);
            await stream.WriteAsync(payload, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    internal sealed record Request(string Origin);
    /// <summary>
    /// The status values set in this code are "ok", "invalid" and "unavailable"; any other value
    /// comes from approve.
    /// </summary>
    internal sealed record Reply(string Status, string? Origin = null, string? UserName = null, string? Password = null);
}
