using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Vault.Core;

/// <summary>
/// Google Drive store for the vault in the hidden app-data folder (scope drive.appdata), over the
/// Drive v3 REST API. Drive has no conditional upload, so a write first compares the stored
/// revision with the expected one.
/// </summary>
public sealed class GoogleDriveVaultStore : IVaultStore
{
    public const string DisplayName = "Google Drive · Samabhash-Tresor";
    private const string VaultName = "samabhash.pvault";
    private const string Fields = "id,version,size";
    private static readonly Uri Files = new("https://www.googleapis.com/drive/v3/files");
    private static readonly Uri Uploads = new("https://www.googleapis.com/upload/drive/v3/files");

    private readonly Func<CancellationToken, Task<string>> getToken;
    private readonly CloudVaultHttp http;

    public string Name => DisplayName;

    public GoogleDriveVaultStore(Func<CancellationToken, Task<string>> getToken)
        : this(getToken, CloudVaultHttp.SharedClient) { }

    /// <summary>
    /// The store never disposes the client passed here, so ownership stays with the caller.
    /// </summary>
    internal GoogleDriveVaultStore(Func<CancellationToken, Task<string>> getToken, HttpClient client)
    {
        this.getToken = getToken;
        http = new("Google Drive", client);
    }

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var ct = timeout.Token;
        var token = await getToken(ct).ConfigureAwait(false);
        var file = await FindAsync(token, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Im App-Datenbereich von Google Drive liegt noch kein Tresor.");
        var revision = GetRevision(file);
        CloudVaultHttp.CheckSize(file.Size);

        using var response = await http.SendAsync(HttpMethod.Get,
            new Uri(Files + "/" + Uri.EscapeDataString(file.Id!) + "?alt=media"), token, ct).ConfigureAwait(false);
        // A file listed but then missing has been removed by another writer.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new VaultConflictException();
        http.EnsureSuccess(response);
        var bytes = await CloudVaultHttp.ReadVaultAsync(response, ct).ConfigureAwait(false);
        // The revision was listed before the download, so bytes newer than it only make the next
        // write report a conflict; they never let a write pass over unseen content.
        return new VaultSnapshot(bytes, revision);
    }

    public async Task<string> WriteAsync(byte[] bytes, string? expectedRevision,
        CancellationToken cancellationToken = default)
    {
        CloudVaultHttp.CheckSize(bytes.Length);
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var ct = timeout.Token;
        var token = await getToken(ct).ConfigureAwait(false);

        // A null revision only creates the vault, and only while none exists. Otherwise the stored
        // revision must still equal the one the caller read.
        var current = await FindAsync(token, ct).ConfigureAwait(false);
        if (expectedRevision is null ? current is not null
            : current is null || GetRevision(current) != expectedRevision)
            throw new VaultConflictException();

        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        HttpResponseMessage response;
        if (current is null)
        {
            // A new file needs its name and parent, so it is created with a multipart upload:
            // the metadata part first, then the bytes.
            var metadata = new StringContent(
                JsonSerializer.Serialize(new { name = VaultName, parents = new[] { "appDataFolder" } }),
                Encoding.UTF8, "application/json");
            using var body = new MultipartContent("related") { metadata, content };
            response = await http.SendAsync(HttpMethod.Post,
                new Uri(Uploads + "?uploadType=multipart&fields=" + Fields), token, ct, body).ConfigureAwait(false);
        }
        else
        {
            response = await http.SendAsync(HttpMethod.Patch,
                new Uri(Uploads + "/" + Uri.EscapeDataString(current.Id!) + "?uploadType=media&fields=" + Fields),
                token, ct, content).ConfigureAwait(false);
        }

        using (response)
        {
            // A file removed since the comparison means the vault changed meanwhile.
            if (response.StatusCode == HttpStatusCode.NotFound) throw new VaultConflictException();
            http.EnsureSuccess(response);
            return GetRevision(await http.ReadJsonAsync<DriveFile>(response, ct).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Lists the vault file in the app-data folder. Two files of the vault's name leave the
    /// current vault ambiguous, so they count as a conflict.
    /// </summary>
    private async Task<DriveFile?> FindAsync(string token, CancellationToken cancellationToken)
    {
        var query = "name = '" + VaultName + "' and trashed = false";
        var uri = new Uri(Files + "?spaces=appDataFolder&pageSize=10&q=" + Uri.EscapeDataString(query)
            + "&fields=" + Uri.EscapeDataString("files(" + Fields + ")"));
        using var response = await http.SendAsync(HttpMethod.Get, uri, token, cancellationToken).ConfigureAwait(false);
        http.EnsureSuccess(response);
        var list = await http.ReadJsonAsync<FileList>(response, cancellationToken).ConfigureAwait(false);
        if (list.Files is null)
            throw new IOException("Google Drive hat eine ungültige Dateiliste geliefert.");
        if (list.Files.Length > 1) throw new VaultConflictException();
        return list.Files.FirstOrDefault();
    }

    /// <summary>
    /// The revision joins the file id and Drive's version number, which grows with every change,
    /// so a replaced file or new content both change it.
    /// </summary>
    private static string GetRevision(DriveFile? file)
    {
        if (string.IsNullOrWhiteSpace(file?.Id) || string.IsNullOrWhiteSpace(file.Version))
            throw new IOException("Google Drive hat keine gültige Tresorversion gemeldet. Öffne den Tresor erneut.");
        return file.Id + ":" + file.Version;
    }

    private sealed record FileList(DriveFile[]? Files);

    /// <summary>
    /// Drive sends version and size as strings; the web defaults read numbers from strings.
    /// </summary>
    private sealed record DriveFile(string? Id, string? Version, long? Size);
}
