using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace Vault.Core;

/// <summary>
/// OneDrive store for the vault in the app folder of the Microsoft account (scope
/// Files.ReadWrite.AppFolder), over Microsoft Graph. The revision is the item's eTag, and a write
/// sends it as If-Match, so OneDrive refuses a write over a changed vault.
/// </summary>
public sealed class OneDriveVaultStore : IVaultStore
{
    public const string DisplayName = "OneDrive · Samabhash-Tresor";
    private static readonly Uri Item = new("https://graph.microsoft.com/v1.0/me/drive/special/approot:/samabhash.pvault");
    private static readonly Uri Content = new(Item + ":/content");

    private readonly Func<CancellationToken, Task<string>> getToken;
    private readonly HttpClient client;
    private readonly CloudVaultHttp http;

    public string Name => DisplayName;

    public OneDriveVaultStore(Func<CancellationToken, Task<string>> getToken)
        : this(getToken, CloudVaultHttp.SharedClient) { }

    /// <summary>
    /// The store never disposes the client passed here, so ownership stays with the caller.
    /// </summary>
    internal OneDriveVaultStore(Func<CancellationToken, Task<string>> getToken, HttpClient client)
    {
        this.getToken = getToken;
        this.client = client;
        http = new("OneDrive", client);
    }

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var ct = timeout.Token;
        var token = await getToken(ct).ConfigureAwait(false);

        DriveItem item;
        using (var response = await http.SendAsync(HttpMethod.Get, Item, token, ct).ConfigureAwait(false))
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new FileNotFoundException("Im App-Ordner von OneDrive liegt noch kein Tresor.");
            http.EnsureSuccess(response);
            item = await http.ReadJsonAsync<DriveItem>(response, ct).ConfigureAwait(false);
        }
        var revision = GetRevision(item);
        CloudVaultHttp.CheckSize(item.Size);
        if (!Uri.TryCreate(item.DownloadUrl, UriKind.Absolute, out var download))
            throw new IOException("OneDrive hat keine Downloadadresse für den Tresor geliefert.");

        // The download address is pre-authenticated and points to another host, so the token is
        // not sent along.
        using var content = await client.GetAsync(download, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        http.EnsureSuccess(content);
        var bytes = await CloudVaultHttp.ReadVaultAsync(content, ct).ConfigureAwait(false);
        // The eTag was read before the download, so bytes newer than it only make the next write
        // report a conflict.
        return new VaultSnapshot(bytes, revision);
    }

    public async Task<string> WriteAsync(byte[] bytes, string? expectedRevision,
        CancellationToken cancellationToken = default)
    {
        CloudVaultHttp.CheckSize(bytes.Length);
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var ct = timeout.Token;
        var token = await getToken(ct).ConfigureAwait(false);

        // A null revision creates the vault and fails if one exists; otherwise If-Match lets the
        // upload pass only while the stored eTag still equals expectedRevision.
        using var body = new ByteArrayContent(bytes);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await http.SendAsync(HttpMethod.Put, expectedRevision is null
            ? new Uri(Content + "?@microsoft.graph.conflictBehavior=fail")
            : Content, token, ct, body, expectedRevision).ConfigureAwait(false);
        CloudVaultHttp.CheckWriteConflict(response, expectedRevision is not null);
        http.EnsureSuccess(response);
        return GetRevision(await http.ReadJsonAsync<DriveItem>(response, ct).ConfigureAwait(false));
    }

    private static string GetRevision(DriveItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ETag))
            throw new IOException("OneDrive hat keine gültige Tresorversion gemeldet. Öffne den Tresor erneut.");
        return item.ETag;
    }

    private sealed record DriveItem(
        [property: JsonPropertyName("eTag")] string? ETag,
        long? Size,
        [property: JsonPropertyName("@microsoft.graph.downloadUrl")] string? DownloadUrl);
}
