using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vault.Core;

/// <summary>
/// Box store for the vault as samabhash.pvault in the account's root folder, over the Box content
/// API. The revision joins the file id and its etag; a write sends the etag as If-Match, so Box
/// refuses a write over a changed vault.
/// </summary>
public sealed class BoxVaultStore : IVaultStore
{
    public const string DisplayName = "Box · Samabhash-Tresor";
    private const string VaultName = "samabhash.pvault";
    private static readonly Uri Api = new("https://api.box.com/2.0/");
    private static readonly Uri Upload = new("https://upload.box.com/api/2.0/files/");

    private readonly Func<CancellationToken, Task<string>> getToken;
    private readonly HttpClient client;
    private readonly CloudVaultHttp http;

    public string Name => DisplayName;

    public BoxVaultStore(Func<CancellationToken, Task<string>> getToken)
        : this(getToken, CloudVaultHttp.SharedClient) { }

    /// <summary>
    /// The store never disposes the client passed here, so ownership stays with the caller.
    /// </summary>
    internal BoxVaultStore(Func<CancellationToken, Task<string>> getToken, HttpClient client)
    {
        this.getToken = getToken;
        this.client = client;
        http = new("Box", client);
    }

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var ct = timeout.Token;
        var token = await getToken(ct).ConfigureAwait(false);
        var file = await FindAsync(token, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Im Box-Hauptordner liegt noch kein Tresor.");
        var revision = GetRevision(file);
        CloudVaultHttp.CheckSize(file.Size);

        using var response = await http.SendAsync(HttpMethod.Get,
            new Uri(Api, "files/" + Uri.EscapeDataString(file.Id!) + "/content"), token, ct).ConfigureAwait(false);
        // A file listed but then missing has been removed by another writer.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new VaultConflictException();
        // Box answers with a redirect to a pre-authenticated download address on another host,
        // so the token is not sent there.
        using var content = response.StatusCode == HttpStatusCode.Found && response.Headers.Location is { IsAbsoluteUri: true } location
            ? await client.GetAsync(location, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false)
            : null;
        var delivered = content ?? response;
        http.EnsureSuccess(delivered);
        // Only a direct 200 response is the complete vault; 202 means Box has not prepared it yet.
        if (delivered.StatusCode != HttpStatusCode.OK)
            throw new IOException("Box hat den Tresor nicht vollständig geliefert.");
        var bytes = await CloudVaultHttp.ReadVaultAsync(delivered, ct).ConfigureAwait(false);
        // The etag was listed before the download, so bytes newer than it only make the next write
        // report a conflict.
        return new VaultSnapshot(bytes, revision);
    }

    public async Task<string> WriteAsync(byte[] bytes, string? expectedRevision,
        CancellationToken cancellationToken = default)
    {
        CloudVaultHttp.CheckSize(bytes.Length);
        // The revision is "id:etag"; anything else cannot name a stored vault.
        string[]? expected = expectedRevision?.Split(':', 2);
        if (expected is not null && (expected.Length != 2 || expected[0].Length == 0 || expected[1].Length == 0))
            throw new VaultConflictException();

        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var ct = timeout.Token;
        var token = await getToken(ct).ConfigureAwait(false);

        // A null revision uploads a new file, which Box refuses with 409 when the name is taken.
        // Otherwise a new version of the known file is uploaded under If-Match.
        using var body = new MultipartFormDataContent();
        if (expected is null)
            body.Add(new StringContent(JsonSerializer.Serialize(new { name = VaultName, parent = new { id = "0" } })),
                "attributes");
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        body.Add(file, "file", VaultName);
        using var response = await http.SendAsync(HttpMethod.Post,
            new Uri(Upload, expected is null ? "content" : Uri.EscapeDataString(expected[0]) + "/content"),
            token, ct, body, expected?[1]).ConfigureAwait(false);
        CloudVaultHttp.CheckWriteConflict(response, expected is not null);
        http.EnsureSuccess(response);
        var result = await http.ReadJsonAsync<Page>(response, ct).ConfigureAwait(false);
        if (result.Entries is not { Length: 1 })
            throw new IOException("Box hat das Speichern nicht eindeutig bestätigt. Öffne den Tresor erneut.");
        return GetRevision(result.Entries[0]);
    }

    /// <summary>
    /// Pages through the root folder with markers until the vault file turns up or the listing
    /// ends.
    /// </summary>
    private async Task<Item?> FindAsync(string token, CancellationToken cancellationToken)
    {
        string? marker = null;
        do
        {
            var query = "folders/0/items?fields=name,etag,size&usemarker=true&limit=1000"
                + (marker is null ? "" : "&marker=" + Uri.EscapeDataString(marker));
            using var response = await http.SendAsync(HttpMethod.Get, new Uri(Api, query), token, cancellationToken)
                .ConfigureAwait(false);
            http.EnsureSuccess(response);
            var page = await http.ReadJsonAsync<Page>(response, cancellationToken).ConfigureAwait(false);
            if (page.Entries is null)
                throw new IOException("Box hat einen ungültigen Ordnerinhalt geliefert.");
            // Box keeps names unique within a folder, so the first match is the vault.
            if (page.Entries.FirstOrDefault(item => item.Type == "file" && item.Name == VaultName) is { } found)
                return found;
            marker = page.NextMarker;
        } while (!string.IsNullOrEmpty(marker));
        return null;
    }

    private static string GetRevision(Item item)
    {
        if (string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.ETag) || item.Id.Contains(':'))
            throw new IOException("Box hat keine gültige Tresorversion gemeldet. Öffne den Tresor erneut.");
        return item.Id + ":" + item.ETag;
    }

    private sealed record Page(Item[]? Entries, [property: JsonPropertyName("next_marker")] string? NextMarker);

    private sealed record Item(string? Type, string? Id, string? Name, string? ETag, long? Size);
}
