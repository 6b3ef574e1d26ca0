/*
 * Reads and writes one vault file at a fixed path in a Dropbox app folder through the HTTP API v2
 * content endpoints. Each call builds a POST through MakeRequestAsync, which fetches a fresh
 * bearer token and puts the JSON arguments in a header. The request runs under a 45-second linked
 * timeout, and any non-OK status is turned into an exception by ResponseErrorAsync. A read returns
 * the bytes with the revision from the result header. A write sends that revision back as an
 * update condition and returns the new revision, so a concurrent change surfaces as a conflict
 * instead of being overwritten.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vault.Core;

/// <summary>
/// Dropbox Store für den fest im Samabhash-App-Ordner verankerten Tresor.
/// Die Core-Bibliothek kennt nur den Zugriffstoken und führt die v2-HTTP-API aus.
/// </summary>
public sealed class DropboxVaultStore : IVaultStore
{
    public const string DisplayName = "Dropbox · Samabhash-Tresor";
    private const string VaultPath = "/samabhash.pvault";
    /// <summary>
    /// Byte cap for JSON bodies, meaning upload metadata and 409 error bodies: 64 × 1024 = 65536.
    /// </summary>
    private const int MetadataLimit = 64 * 1024;
    private static readonly Uri Download = new("https://content.dropboxapi.com/2/files/download");
    private static readonly Uri Upload = new("https://content.dropboxapi.com/2/files/upload");
    /// <summary>
    /// With redirects off, a 3xx response stays non-OK and ends in the generic HTTP error; pooled
    /// connections are recycled every five minutes so DNS changes are picked up.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    });

    /// <summary>
    /// Invoked once per request with the timeout token, so each request carries whatever token the
    /// callback currently returns.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> getToken;
    private readonly HttpClient client;

    public string Name { get; } = DisplayName;

    public DropboxVaultStore(Func<CancellationToken, Task<string>> getToken)
        : this(getToken, SharedClient) { }

    /// <summary>
    /// Lets a caller supply its own HttpClient; the public constructor passes the shared static
    /// one.
    /// </summary>
    internal DropboxVaultStore(
        Func<CancellationToken, Task<string>> getToken,
        HttpClient client
    )
    {
        this.getToken = getToken;
        this.client = client;
    }

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        // The linked source cancels on caller cancellation or after 45 s, and covers the token
        // fetch, the headers and the whole body read.
        using var timeout = RequestTimeout(cancellationToken);
        using var request = await MakeRequestAsync(Download, new { path = VaultPath }, timeout.Token)
            .ConfigureAwait(false);
        // ResponseHeadersRead returns before the body is buffered, so the size check and the
        // bounded read below limit what is pulled into memory.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token
        )
            .ConfigureAwait(false);

        if (response.StatusCode != HttpStatusCode.OK)
            throw await ResponseErrorAsync(response, writing: false, timeout.Token).ConfigureAwait(false);

        string metadataJson;
        // The download endpoint reports the file metadata as JSON in this header; a missing or
        // repeated header is reported as an invalid revision.
        if (
            response.Headers.TryGetValues("Dropbox-API-Result", out var values)
            && values.ToArray() is { Length: 1 } json
        )
            metadataJson = json[0];
        else
            throw InvalidRevision();

        var metadata = JsonSerializer.Deserialize<Metadata>(metadataJson);
        var revision = GetRevision(metadata);
        // If ContentLength is absent the lifted comparison is false, and the limit is enforced
        // only by BoundedStream while reading.
        if (response.Content.Headers.ContentLength > VaultCipher.MaxFileSize)
            throw new InvalidDataException(
                "Der Tresor überschreitet die maximale Größe von 16 MiB."
            );

        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token)
            .ConfigureAwait(false);
        byte[] bytes = await BoundedStream
            .ReadAsync(stream, VaultCipher.MaxFileSize, timeout.Token)
            .ConfigureAwait(false);
        return new VaultSnapshot(bytes, revision);
    }

    public async Task<string> WriteAsync(
        byte[] bytes,
        string? expectedRevision,
        CancellationToken cancellationToken = default
    )
    {
        if (bytes.Length > VaultCipher.MaxFileSize)
            throw new InvalidDataException(
                "Der Tresor überschreitet die maximale Größe von 16 MiB."
            );

        // Null means the file must not exist yet ("add"; autorename false prevents a renamed
        // copy). Otherwise the update tag makes the server reject the upload if the stored rev
        // differs. Example: revision "a1" serializes to
        // {"path":"/samabhash.pvault","mode":{".tag":"update","update":"a1"},"autorename":false,"mute":true},
        // because an object-typed property is written by its runtime type.
        object mode =
            expectedRevision is null
                ? "add"
                : new Dictionary<string, string>
                {
                    [".tag"] = "update",
                    ["update"] = expectedRevision
                };

        using var timeout = RequestTimeout(cancellationToken);
        using var request = await MakeRequestAsync(
            Upload,
            new { path = VaultPath, mode, autorename = false, mute = true },
            timeout.Token
        )
            .ConfigureAwait(false);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(
            "application/octet-stream"
        );
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token
        )
            .ConfigureAwait(false);

        if (response.StatusCode != HttpStatusCode.OK)
            throw await ResponseErrorAsync(response, writing: true, timeout.Token)
                .ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token)
            .ConfigureAwait(false);
        // On success the body is the new file metadata, whose rev is returned for the next write.
        byte[] json = await BoundedStream
            .ReadAsync(stream, MetadataLimit, timeout.Token)
            .ConfigureAwait(false);
        var metadata = JsonSerializer.Deserialize<Metadata>(json);
        return GetRevision(metadata);
    }

    private async Task<HttpRequestMessage> MakeRequestAsync(
        Uri uri,
        object argument,
        CancellationToken cancellationToken
    )
    {
        string token = await getToken(cancellationToken).ConfigureAwait(false);
        var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
        request.Headers.TryAddWithoutValidation(
            "Dropbox-API-Arg",
            JsonSerializer.Serialize(argument)
        );
        return request;
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw await". Only a 409 body is parsed. Error
    /// summaries are matched by prefix because the server appends further segments.
    /// </summary>
    private static async Task<IOException> ResponseErrorAsync(
        HttpResponseMessage response,
        bool writing,
        CancellationToken cancellationToken
    )
    {
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            byte[] json = await BoundedStream
                .ReadAsync(stream, MetadataLimit, cancellationToken)
                .ConfigureAwait(false);
            var error = JsonSerializer.Deserialize<ApiError>(json);
            // A null document or missing error_summary becomes empty, which matches no prefix and
            // falls through to the status switch as a generic 409 error.
            string summary = error?.Summary ?? "";
            // When writing, a conflict (stale rev) or not_found (file gone while updating) both
            // mean the expected revision no longer holds.
            if (
                writing
                && (
                    summary.StartsWith("path/conflict/", StringComparison.Ordinal)
                    || summary.StartsWith("path/not_found/", StringComparison.Ordinal)
                )
            )
                return new VaultConflictException();
            if (!writing && summary.StartsWith("path/not_found/", StringComparison.Ordinal))
                return new FileNotFoundException(
                    "Im Samabhash-App-Ordner in Dropbox liegt noch kein Tresor."
                );
            if (summary.StartsWith("path/insufficient_space/", StringComparison.Ordinal))
                return new IOException("Dropbox hat keinen freien Speicherplatz für den Tresor.");
        }

        // Covers every status not resolved above, including unmatched 409 summaries.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new CloudAuthenticationRequiredException(
                "Die Dropbox-Anmeldung ist abgelaufen. Melde dich erneut bei Dropbox an."
            ),
            HttpStatusCode.Forbidden => new IOException(
                "Dropbox verweigert den Zugriff auf den Samabhash-App-Ordner."
            ),
            HttpStatusCode.TooManyRequests => new IOException(
                "Dropbox erhält zu viele Anfragen. Versuche es später erneut."
            ),
            _ => new IOException(
                $"Dropbox konnte die Anfrage nicht abschließen (HTTP {(int)response.StatusCode})."
            )
        };
    }

    private static CancellationTokenSource RequestTimeout(CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(TimeSpan.FromSeconds(45));
        return source;
    }

    private static string GetRevision(Metadata? metadata)
    {
        // Null metadata, a missing rev or a blank rev all fail here, so callers never get an empty
        // revision.
        if (string.IsNullOrWhiteSpace(metadata?.Revision))
            throw InvalidRevision();
        return metadata.Revision;
    }

    private static IOException InvalidRevision() =>
        new("Dropbox hat keine gültige Tresorversion gemeldet. Öffne den Tresor erneut.");

    /// <summary>
    /// Only rev is bound; other metadata properties are ignored on deserialization.
    /// </summary>
    private sealed record Metadata([property: JsonPropertyName("rev")] string Revision);

    private sealed record ApiError([property: JsonPropertyName("error_summary")] string Summary);
}
