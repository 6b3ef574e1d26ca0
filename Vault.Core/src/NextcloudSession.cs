/*
 * Connects a vault to a Nextcloud account through the browser-based Login Flow v2. Every URL and
 * credential the server returns is checked against the chosen server, and OCS is asked for the
 * account id. A session can be exported as JSON and restored later. It builds a WebDavVaultStore
 * for a file under the account's WebDAV files folder and revokes its app password on disconnect or
 * on a failed sign-in. Requests go through one shared HttpClient unless a client is passed in.
 */
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Vault.Core;

internal sealed class NextcloudSession
{
    /// <summary>
    /// Relative to the server root; ServerForVault and CreateStore treat the path segment right
    /// after it as the account id.
    /// </summary>
    private const string FilesPath = "remote.php/dav/files/";
    private const string DefaultVaultName = "tresor.pvault";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// With redirects disabled, a 3xx response comes back as-is and fails the success check in
    /// ReadJsonAsync instead of being followed.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    private readonly Uri server;
    private readonly string accountId;
    private readonly AuthenticationHeaderValue authorization;
    private readonly HttpClient client;

    private NextcloudSession(Uri server, string accountId, AuthenticationHeaderValue authorization, HttpClient client)
    {
        this.server = server;
        this.accountId = accountId;
        this.authorization = authorization;
        this.client = client;
    }

    internal Uri Server => server;

    /// <summary>
    /// Writes the server, account id and the Basic header parameter as plain JSON, in the shape
    /// RestoreRememberedLogin reads back.
    /// </summary>
    internal byte[] ExportRememberedLogin()
    {
        return JsonSerializer.SerializeToUtf8Bytes(new RememberedLogin(server.AbsoluteUri, accountId,
            authorization.Parameter!), JsonOptions);
    }

    /// <summary>
    /// Returns null instead of throwing for input that is empty or over 64 KiB, JSON that doesn't
    /// parse, a bad account id, a token that is empty, over 32 KiB, not Base64 or containing
    /// whitespace, and a server that ParseServer rejects.
    /// </summary>
    internal static NextcloudSession? RestoreRememberedLogin(ReadOnlySpan<byte> data, HttpClient? client = null)
    {
        if (data.Length == 0 || data.Length > 64 * 1024) return null;
        try
        {
            var login = JsonSerializer.Deserialize<RememberedLogin>(data, JsonOptions);
            var token = login?.BasicToken;
            // Whitespace is checked separately because Base64.IsValid skips whitespace.
            if (!IsValidAccountId(login?.AccountId) || token is not { Length: > 0 and <= 32 * 1024 } ||
                !Base64.IsValid(token.AsSpan()) || token.Any(char.IsWhiteSpace)) return null;
            return new NextcloudSession(ParseServer(login!.Server), login.AccountId,
                new AuthenticationHeaderValue("Basic", token), client ?? SharedClient);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { return null; }
    }

    internal static Uri ParseServer(string? value)
    {
        if (!TryHttpsUrl(value?.Trim(), out var uri) || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Gib die HTTPS-Adresse deines Nextcloud-Servers ein, etwa https://cloud.example.");
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    internal static Uri? ServerForVault(string address)
    {
        if (!TryHttpsUrl(address, out var uri) || uri.Query.Length != 0 || uri.Fragment.Length != 0) return null;
        var marker = uri.AbsolutePath.IndexOf("/" + FilesPath, StringComparison.Ordinal);
        if (marker == -1) return null;
        var storagePart = uri.AbsolutePath[(marker + 1 + FilesPath.Length)..];
        var accountEnd = storagePart.IndexOf('/');
        if (accountEnd <= 0 || accountEnd >= storagePart.Length - 1 || storagePart.EndsWith('/')) return null;
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath[..(marker + 1)]);
    }

    /// <summary>
    /// Starts the flow, checks its URLs, opens the browser, polls for the app password, confirms
    /// the server, then reads the account id. Once an app password exists, any IO, HTTP or
    /// cancellation failure revokes it before rethrowing.
    /// </summary>
    internal static async Task<NextcloudSession> SignInAsync(Uri server, Action<Uri> openBrowser,
        CancellationToken cancellationToken, HttpClient? client = null, TimeSpan? pollInterval = null)
    {
        server = ParseServer(server.AbsoluteUri);
        client ??= SharedClient;
        using var start = CreateRequest(HttpMethod.Post, new Uri(server, "index.php/login/v2"));
        using var startResponse = await client.SendAsync(start, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        var flow = await ReadJsonAsync<LoginFlow>(startResponse, cancellationToken).ConfigureAwait(false);
        var token = flow?.Poll?.Token;
        // The poll endpoint and login page must both be HTTPS on the normalized server's host and
        // port and under its path, so the poll token and the browser only go to that server.
        if (token is not { Length: > 0 and <= 4096 } || token.Any(char.IsControl) ||
            !TryHttpsUrl(flow!.Poll!.Endpoint, out var endpoint) || !IsWithin(server, endpoint) ||
            !TryHttpsUrl(flow.Login, out var login) || !IsWithin(server, login))
            throw new IOException("Nextcloud hat ungültige Anmeldedaten für den Browser zurückgegeben.");
        cancellationToken.ThrowIfCancellationRequested();
        openBrowser(login);
        var result = await PollAsync(client, endpoint, token, pollInterval ?? TimeSpan.FromSeconds(1),
            cancellationToken).ConfigureAwait(false);
        // The server echoed back is normalized the same way before comparing, so a form that
        // differs only by a trailing slash still matches.
        if (!TryHttpsUrl(result?.Server, out var returnedServer) || returnedServer.Query.Length != 0 ||
            returnedServer.Fragment.Length != 0 || ParseServer(returnedServer.AbsoluteUri) != server ||
            result?.LoginName is not { Length: > 0 and <= 1024 } || result.AppPassword is not { Length: > 0 and <= 4096 })
            throw new IOException("Nextcloud hat die Anmeldung nicht eindeutig für diesen Server bestätigt.");
        var authorization = WebDavVaultStore.BasicAuthorization(result.LoginName, result.AppPassword);
        try
        {
            using var profile = CreateOcsRequest(HttpMethod.Get,
                new Uri(server, "ocs/v1.php/cloud/user?format=json"), authorization);
            using var profileResponse = await client.SendAsync(profile, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var account = await ReadJsonAsync<AccountResponse>(profileResponse, cancellationToken).ConfigureAwait(false);
            var id = account?.Ocs?.Data?.Id;
            if (!IsValidAccountId(id))
                throw new IOException("Nextcloud hat keine gültige Kennung für den Dateiordner zurückgegeben.");
            return new NextcloudSession(server, id!, authorization, client);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException)
        {
            // RevokeAsync returns false instead of throwing on network errors or its own timeout,
            // so in those cases the caller sees the original exception.
            await RevokeAsync(server, authorization, client).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reuses the previous address only if it is an HTTPS file, not a folder, with no query or
    /// fragment, under this server's files folder, and its first segment unescaped equals
    /// accountId. Otherwise it falls back to the default file in the account root, for example
    /// files/a%20b/tresor.pvault for the account a b.
    /// </summary>
    internal WebDavVaultStore CreateStore(string? previousAddress)
    {
        var filesBase = new Uri(server, FilesPath);
        if (TryHttpsUrl(previousAddress, out var previous) && IsWithin(filesBase, previous) &&
            previous.Query.Length == 0 && !previous.AbsolutePath.EndsWith('/'))
        {
            var storagePart = previous.AbsolutePath[filesBase.AbsolutePath.Length..];
            var accountEnd = storagePart.IndexOf('/');
            if (accountEnd > 0 && Uri.UnescapeDataString(storagePart[..accountEnd]) == accountId)
                return new WebDavVaultStore(previous, authorization, client);
        }
        return new WebDavVaultStore(new Uri(filesBase, Uri.EscapeDataString(accountId) + "/" + DefaultVaultName),
            authorization, client);
    }

    internal Task<bool> DisconnectAsync()
    {
        return RevokeAsync(server, authorization, client);
    }

    /// <summary>
    /// Uses its own 5-second timeout rather than a caller token, so revocation still runs after
    /// sign-in was cancelled.
    /// </summary>
    private static async Task<bool> RevokeAsync(Uri server, AuthenticationHeaderValue authorization, HttpClient client)
    {
        using var request = CreateOcsRequest(HttpMethod.Delete,
            new Uri(server, "ocs/v2.php/core/apppassword"), authorization);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// A 404 means the user has not finished the browser login yet. Any other status ends the loop
    /// through ReadJsonAsync, which throws for non-success codes. Only cancellation stops the loop
    /// otherwise.
    /// </summary>
    private static async Task<LoginResult?> PollAsync(HttpClient client, Uri endpoint, string token,
        TimeSpan interval, CancellationToken cancellationToken)
    {
        while (true)
        {
            using var request = CreateRequest(HttpMethod.Post, endpoint);
            request.Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("token", token)]);
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                if (response.StatusCode != HttpStatusCode.NotFound)
                    return await ReadJsonAsync<LoginResult>(response, cancellationToken).ConfigureAwait(false);
            }
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, Uri address)
    {
        var request = new HttpRequestMessage(method, address);
        request.Headers.UserAgent.ParseAdd("Samabhash");
        request.Headers.Accept.ParseAdd("application/json");
        // Asks that neither request nor response be cached, since responses can carry login tokens
        // and app passwords.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        return request;
    }

    private static HttpRequestMessage CreateOcsRequest(HttpMethod method, Uri address, AuthenticationHeaderValue authorization)
    {
        var request = CreateRequest(method, address);
        // The Nextcloud OCS API expects this header on API calls.
        request.Headers.Add("OCS-APIRequest", "true");
        request.Headers.Authorization = authorization;
        return request;
    }

    /// <summary>
    /// Throws IOException for non-success statuses and malformed JSON. LoadIntoBufferAsync caps the
    /// body at 64 KiB and fails on anything larger. The raw bytes are zeroed after parsing because
    /// they can contain the app password.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            throw new IOException($"Nextcloud hat die Anmeldung mit HTTP {(int)response.StatusCode} abgelehnt.");
        await response.Content.LoadIntoBufferAsync(64 * 1024, cancellationToken).ConfigureAwait(false);
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(data, JsonOptions);
        }
        catch (JsonException)
        {
            throw new IOException("Nextcloud hat keine gültige Antwort für die Anmeldung geliefert.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs of up to 8 KiB with a host, no control characters and no
    /// user info embedded in the URL.
    /// </summary>
    private static bool TryHttpsUrl(string? value, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        return value is { Length: > 0 and <= 8 * 1024 } && !value.Any(char.IsControl) &&
               Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length != 0 &&
               uri.UserInfo.Length == 0;
    }

    /// <summary>
    /// The scheme is not compared, since callers have already required HTTPS through TryHttpsUrl.
    /// Because ParseServer paths end in a slash, a root of /nc/ does not match /ncx/. IdnHost lets
    /// Unicode and punycode host forms compare equal.
    /// </summary>
    private static bool IsWithin(Uri root, Uri target)
    {
        return root.IdnHost == target.IdnHost && root.Port == target.Port && target.Fragment.Length == 0 &&
               target.AbsolutePath.StartsWith(root.AbsolutePath, StringComparison.Ordinal);
    }

    private static bool IsValidAccountId([NotNullWhen(true)] string? id)
    {
        // The id becomes one escaped path segment, so separators and the dot segments . and .. are
        // refused.
        return id is { Length: > 0 and <= 1024 } && !string.IsNullOrWhiteSpace(id) && id != "." && id != ".." &&
               !id.Any(char.IsControl) && !id.Contains('/') && !id.Contains('\\');
    }

    /// <summary>
    /// The Web serializer defaults match these against camelCase JSON names without regard to case,
    /// for example ocs.data.id and appPassword.
    /// </summary>
    private sealed record RememberedLogin(string Server, string AccountId, string BasicToken);
    private sealed record LoginFlow(string? Login, PollDetails? Poll);
    private sealed record PollDetails(string? Endpoint, string? Token);
    private sealed record LoginResult(string? Server, string? LoginName, string? AppPassword);
    private sealed record AccountResponse(OcsResponse? Ocs);
    private sealed record OcsResponse(AccountData? Data);
    private sealed record AccountData(string? Id);
}
