using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Vault.Core;

/// <summary>
/// The HTTP plumbing that the cloud stores share: one client without redirects or cookies, a
/// request budget, the 16 MiB cap and the mapping of failed statuses to German messages.
/// </summary>
internal sealed class CloudVaultHttp(string serviceName, HttpClient client)
{
    private const int JsonLimit = 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Redirects are not followed, so a 3xx fails in EnsureSuccess. Connections are recycled every
    /// 5 minutes so the shared client picks up DNS changes.
    /// </summary>
    internal static HttpClient SharedClient { get; } = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    });

    /// <summary>
    /// One 45-second budget covers token fetch, requests and body reads. The caller's token still
    /// cancels it, and the caller must dispose the source.
    /// </summary>
    internal static CancellationTokenSource RequestTimeout(CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(TimeSpan.FromSeconds(45));
        return source;
    }

    internal static void CheckSize(long? size)
    {
        if (size > VaultMetadata.MaximumVaultBytes)
            throw new InvalidDataException("Der Tresor überschreitet die maximale Größe von 16 MiB.");
    }

    internal static async Task<byte[]> ReadVaultAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        CheckSize(response.Content.Headers.ContentLength);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await BoundedStream.ReadAsync(stream, VaultMetadata.MaximumVaultBytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends with the bearer token, and with If-Match when a revision is given; only the headers
    /// are awaited.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, string token,
        CancellationToken cancellationToken, HttpContent? body = null, string? ifMatch = null)
    {
        using var request = new HttpRequestMessage(method, uri)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            Content = body
        };
        if (ifMatch is not null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 412 is a changed revision, 409 an existing vault on create, 404 on an update a vault
    /// removed meanwhile: each means the stored vault is not the one the write expected.
    /// </summary>
    internal static void CheckWriteConflict(HttpResponseMessage response, bool updating)
    {
        if (response.StatusCode is HttpStatusCode.PreconditionFailed or HttpStatusCode.Conflict
            || response.StatusCode == HttpStatusCode.NotFound && updating)
            throw new VaultConflictException();
    }

    internal void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new CloudAuthenticationRequiredException(
                $"Die Anmeldung bei {serviceName} ist abgelaufen. Melde dich erneut bei {serviceName} an."),
            HttpStatusCode.Forbidden => new IOException($"{serviceName} verweigert den Zugriff auf den Tresor."),
            HttpStatusCode.TooManyRequests => new IOException(
                $"{serviceName} erhält zu viele Anfragen. Versuche es später erneut."),
            _ => new IOException(
                $"{serviceName} konnte die Anfrage nicht abschließen (HTTP {(int)response.StatusCode}).")
        };
    }

    /// <summary>Reads a JSON answer of at most 1 MiB; an empty or broken answer is an IOException.</summary>
    internal async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var json = await BoundedStream.ReadAsync(stream, JsonLimit, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                ?? throw new IOException($"{serviceName} hat eine leere Antwort geliefert.");
        }
        catch (JsonException)
        {
            throw new IOException($"{serviceName} hat eine ungültige Antwort geliefert.");
        }
    }
}

internal static class VaultMetadata
{
    internal const int MaximumVaultBytes = VaultCipher.MaxFileSize;
}
