/*
 * Keeps one vault file at a single WebDAV address and sends Basic credentials with every request
 * through one private send helper. A read GETs the file and returns its bytes with the response
 * ETag as the revision. A write PUTs the bytes under a condition built from that revision and
 * returns the new ETag, asking with HEAD when the PUT answer carries none. Check turns 401 into a
 * WebDAV login error before the shared status mapping handles other failures.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Vault.Core;

/// <summary>
/// A vault file on a WebDAV server (also Nextcloud). Reads with GET and writes with PUT; the
/// revision is the server's ETag, so a write over a changed file fails with VaultConflictException.
/// </summary>
public sealed class WebDavVaultStore : IVaultStore
{
    private readonly Uri address;
    private readonly AuthenticationHeaderValue authorization;
    private readonly CloudVaultHttp http;
    private readonly HttpClient client;

    public WebDavVaultStore(Uri address, string user, string password)
        : this(address, BasicAuthorization(user, password), CloudVaultHttp.SharedClient) { }

    internal WebDavVaultStore(Uri address, AuthenticationHeaderValue authorization, HttpClient client)
    {
        this.address = address;
        this.authorization = authorization;
        this.client = client;
        // The server's host name takes the place of the service name in the shared error messages.
        http = new CloudVaultHttp(address.Host, client);
    }

    public string Name => address.AbsoluteUri;

    /// <summary>
    /// Login and password are joined by a colon and UTF-8 encoded before Base64; for example "a"
    /// and "b" become "YTpi".
    /// </summary>
    internal static AuthenticationHeaderValue BasicAuthorization(string login, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password)));

    public async Task<VaultSnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        using var response = await SendAsync(HttpMethod.Get, null, null, timeout.Token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new FileNotFoundException("Unter dieser WebDAV-Adresse liegt noch kein Tresor.");
        Check(response);
        // The tag keeps its quotes, so it can go back unchanged as If-Match on the next write.
        var revision = response.Headers.ETag?.Tag
            ?? throw new IOException("Der WebDAV-Server hat keine Tresorversion (ETag) gemeldet.");
        return new VaultSnapshot(await CloudVaultHttp.ReadVaultAsync(response, timeout.Token).ConfigureAwait(false),
            revision);
    }

    public async Task<string> WriteAsync(byte[] bytes, string? expectedRevision, CancellationToken cancellationToken = default)
    {
        CloudVaultHttp.CheckSize(bytes.Length);
        using var timeout = CloudVaultHttp.RequestTimeout(cancellationToken);
        var body = new ByteArrayContent(bytes);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The response is disposed at the end of this block, before any HEAD request is sent.
        using (var response = await SendAsync(HttpMethod.Put, body, expectedRevision, timeout.Token).ConfigureAwait(false))
        {
            // 412 means the ETag no longer matches, or a new file found one already there.
            if (response.StatusCode == HttpStatusCode.PreconditionFailed
                || response.StatusCode == HttpStatusCode.NotFound && expectedRevision is not null)
                throw new VaultConflictException();
            Check(response);
            if (response.Headers.ETag?.Tag is { } written) return written;
        }
        // Servers that send no ETag with the PUT answer name it on a HEAD request.
        using var head = await SendAsync(HttpMethod.Head, null, null, timeout.Token).ConfigureAwait(false);
        Check(head);
        return head.Headers.ETag?.Tag
            ?? throw new IOException("Der WebDAV-Server hat keine Tresorversion (ETag) gemeldet.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, HttpContent? body, string? expectedRevision,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, address) { Content = body };
        request.Headers.Authorization = authorization;
        if (method == HttpMethod.Put)
        {
            // A null revision sends If-None-Match: *, so the PUT passes only while no file exists
            // there; otherwise the stored tag goes out unvalidated as If-Match.
            if (expectedRevision is null) request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Any);
            else request.Headers.TryAddWithoutValidation("If-Match", expectedRevision);
        }
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 401 is handled first because EnsureSuccess would map it to the cloud sign-in exception
    /// rather than a WebDAV login error.
    /// </summary>
    private void Check(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new WebDavAuthenticationException("Der WebDAV-Server hat Benutzername oder Passwort abgelehnt.");
        http.EnsureSuccess(response);
    }
}
