/*
 * Runs an OAuth authorization-code sign-in through the system browser and keeps the resulting
 * refresh token to issue access tokens later. SignInAsync opens a loopback HttpListener and
 * launches the browser with a random state and an optional PKCE challenge. It then waits in
 * ReceiveCodeAsync for a matching callback and exchanges the code through RequestTokensAsync.
 * Restore rebuilds a session from bytes made by ExportRememberedLogin; such a session has no
 * access token, so its first GetAccessTokenAsync call refreshes. Refreshes are serialized by a
 * one-slot semaphore, and a rotated refresh token is reported through RefreshTokenChanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Vault.Core;
namespace Vault.Desktop;
/// <summary>Stellt eine benutzereigene OAuth-Webanmeldung mit refresh-fähiger Sitzung bereit.</summary>
internal sealed class BrowserOAuthSession
{
    private static readonly HttpClient Client=CreateClient();
    private readonly Registration registration;
    /// <summary>
    /// Guards accessToken, expiresAt and refreshToken so that concurrent callers of
    /// GetAccessTokenAsync trigger at most one refresh at a time.
    /// </summary>
    private readonly SemaphoreSlim tokenLock=new(1,1);
    private string refreshToken;
    private string accessToken;
    private DateTimeOffset expiresAt;
    /// <summary>
    /// Without tokens the access token is empty and the expiry is MinValue, so the first
    /// GetAccessTokenAsync call always goes to the token endpoint.
    /// </summary>
    private BrowserOAuthSession(Registration registration,string refreshToken,Tokens?tokens=null)
    { this.registration=registration;this.refreshToken=refreshToken;accessToken=tokens?.AccessToken??"";expiresAt=tokens==null?DateTimeOffset.MinValue:GetExpiry(tokens); }
    /// <summary>
    /// Receives the JSON-serialized refresh token, in the same form ExportRememberedLogin returns;
    /// it is invoked while tokenLock is held.
    /// </summary>
    internal Action<byte[]>? RefreshTokenChanged { get;set; }
    internal byte[] ExportRememberedLogin()
        => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(refreshToken);
    internal static BrowserOAuthSession?Restore(Registration registration,byte[] payload)
    {
        try
        {
            // A JSON null deserializes to null and is rejected by IsValidRefreshToken; malformed
            // or non-string JSON throws JsonException, which is turned into a null result below.
            string? token=System.Text.Json.JsonSerializer.Deserialize<string>(payload);
            return IsValidRefreshToken(token)?new BrowserOAuthSession(registration,token!):null;
        }
        catch(System.Text.Json.JsonException)
        { return null; }
    }

    /// <summary>Öffnet die Anbieteranmeldung im Standardbrowser über loopback-Rückruf und ausschließlich code+state.</summary>
    internal static async Task<BrowserOAuthSession> SignInAsync(Registration registration,CancellationToken cancellationToken)
    {
        // 32 random bytes give a 64-character hex state that the callback must echo exactly.
        byte[] stateBytes=RandomNumberGenerator.GetBytes(32);
        string state=Convert.ToHexString(stateBytes);
        string? verifier=registration.UsePkce?NewVerifier():null;
        using HttpListener listener=StartListener(registration,out Uri callback);
        // The options are copied first, so the fixed keys set next overwrite any same-named
        // options.
        Dictionary<string,string> query=new(registration.AuthorizationOptions)
        { ["response_type"]="code",["client_id"]=registration.ClientId,["redirect_uri"]=callback.AbsoluteUri,["state"]=state };
        if(registration.Scope.Length!=0)query["scope"]=registration.Scope;
        if(verifier!=null)
        { query["code_challenge"]=Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+','-').Replace('/','_');query["code_challenge_method"]="S256"; }
        var authorizationQuery=string.Join("&",query.Select(pair=>Uri.EscapeDataString(pair.Key)+"="+Uri.EscapeDataString(pair.Value)));
        // UseShellExecute lets the OS open the URL in the default browser; the process handle is
        // disposed at once and a launch failure becomes an IOException.
        try { using System.Diagnostics.Process? process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(registration.AuthorizationEndpoint.AbsoluteUri+"?"+authorizationQuery)
        { UseShellExecute=true }); }
        catch(System.ComponentModel.Win32Exception exception)
        { throw new IOException("Der Standardbrowser konnte für die Anmeldung bei "+registration.Provider+" nicht geöffnet werden.",exception); }
        // If cancellation fires here, the exception leaves the method and the using declaration
        // disposes the listener.
        string code=await ReceiveCodeAsync(listener,callback,state,registration.Provider,cancellationToken).ConfigureAwait(false);
        // The listener is stopped before the token exchange, so no further callbacks are accepted.
        listener.Stop();
        Dictionary<string,string> exchange=new(){ ["grant_type"]="authorization_code",["code"]=code };
        if(registration.SendRedirectUriOnExchange)exchange["redirect_uri"]=callback.AbsoluteUri;
        if(verifier!=null)exchange["code_verifier"]=verifier;
        Tokens tokens=await RequestTokensAsync(registration,exchange,cancellationToken).ConfigureAwait(false);
        // A sign-in without a usable refresh token is rejected, because the session depends on it
        // for every later renewal.
        if(!IsValidRefreshToken(tokens.RefreshToken))
            throw new IOException(registration.Provider+" hat die Sitzung nicht vollständig bestätigt. Melde dich erneut an.");
        return new BrowserOAuthSession(registration,tokens.RefreshToken,tokens);
    }

    private static HttpListener StartListener(Registration registration,out Uri callback)
    {
        HttpListenerException? last=null;
        // A fixed callback gets one attempt since its port cannot change; a random port gets up to
        // five, because the probed port may be taken before the listener starts.
        int attempts=registration.FixedCallback==null?5:1;
        for(int attempt=0;attempt<attempts;attempt++)
        {
            callback=registration.FixedCallback??new UriBuilder("http","127.0.0.1",GetLoopbackPort()){ Path="/"}.Uri;
            HttpListener listener=new();
            // The prefix covers only scheme, host and port, so any path is accepted here;
            // ReceiveCodeAsync checks the path itself.
            listener.Prefixes.Add(callback.GetLeftPart(UriPartial.Authority)+"/");
            try { listener.Start();return listener; }
            catch(HttpListenerException exception)
            { last=exception;listener.Close(); }
        }
        throw new IOException("Die Anmeldung bei "+registration.Provider+" konnte den lokalen Rückkanal nicht öffnen.",last);
    }
    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; the socket is released on return,
    /// so the port is only likely to still be free.
    /// </summary>
    private static int GetLoopbackPort()
    {
        using System.Net.Sockets.TcpListener listener=new(IPAddress.Loopback,0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
    private static async Task<string> ReceiveCodeAsync(HttpListener listener,Uri callback,string state,string provider,CancellationToken cancellationToken)
    {
        while(true)
        {
            // WaitAsync abandons only the wait; the pending GetContextAsync ends when the listener
            // is disposed.
            HttpListenerContext context=await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            HttpListenerRequest request=context.Request;System.Collections.Specialized.NameValueCollection query=request.QueryString;
            // A request counts only with GET, a loopback peer, the callback's host, port and path,
            // and exactly one state value equal to ours; a request carrying state twice yields a
            // two-element array and fails the pattern.
            bool valid=request.HttpMethod=="GET"&&IPAddress.IsLoopback(request.RemoteEndPoint.Address)&&request.Url is Uri url&&url.Host==callback.Host&&url.Port==callback.Port&&url.AbsolutePath==callback.AbsolutePath
                &&query.GetValues("state") is[string returnedState]&&returnedState==state;
            HttpListenerResponse response=context.Response;
            try
            {
                // Invalid requests get a 400 reply and the loop keeps waiting, so stray requests
                // to the port do not end the sign-in.
                response.StatusCode=valid?200:400;response.ContentType="text/plain; charset=utf-8";response.Headers["Cache-Control"]="no-store";response.Headers["Referrer-Policy"]="no-referrer";
                string message=valid?"Kehre zu Samabhash zurück, um die Anmeldung abzuschließen.":"Ungültige Rückmeldung.";
                byte[] messageBytes=Encoding.UTF8.GetBytes(message);
                response.ContentLength64=messageBytes.Length;
                // A failed write to the browser is ignored because the query has already been
                // read.
                try { response.Close(messageBytes,true); }
                catch(HttpListenerException) { }
                if(!valid)continue;
                if(query["error"]=="access_denied")throw new IOException($"Du hast die Anmeldung bei {provider} abgebrochen.");
                // Success needs no error parameter and exactly one non-blank code of at most 2048
                // characters; every other valid-state reply ends in the generic exception below.
                if(query["error"]==null&&query.GetValues("code") is[{ Length:<=2048 } code]&&!string.IsNullOrWhiteSpace(code))return code;
                throw new IOException(provider+" hat die Anmeldung nicht bestätigt. Prüfe die Meldung im Browser.");
            }
            finally { ((IDisposable)response).Dispose(); }
        }
    }

    /// <summary>Liefert ein während der Sitzung gültiges Zugriffstoken; prüft Ablauf und serialisiert Neuanforderung.</summary>
    internal async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // A caller that waited here sees the expiry already updated by the previous holder and
        // returns the cached token.
        await tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if(DateTimeOffset.UtcNow<expiresAt)return accessToken;
            Tokens renewed=await RequestTokensAsync(registration,new Dictionary<string,string>(){ ["grant_type"]="refresh_token",["refresh_token"]=refreshToken},cancellationToken).ConfigureAwait(false);
            accessToken=renewed.AccessToken;expiresAt=GetExpiry(renewed);
            // A missing, invalid or unchanged refresh token keeps the current one, and
            // RefreshTokenChanged fires only on a real rotation.
            if(IsValidRefreshToken(renewed.RefreshToken)&&renewed.RefreshToken!=refreshToken)
            {
                refreshToken=renewed.RefreshToken;RefreshTokenChanged?.Invoke(ExportRememberedLogin());
            }
            return accessToken;
        }
        finally { tokenLock.Release(); }
    }

    private static async Task<Tokens> RequestTokensAsync(Registration registration,Dictionary<string,string> parameters,CancellationToken cancellationToken)
    {
        // The caller's dictionary is modified in place with the client credentials before it is
        // form-encoded.
        parameters["client_id"]=registration.ClientId;
        if(!string.IsNullOrEmpty(registration.ClientSecret))parameters["client_secret"]=registration.ClientSecret;
        using FormUrlEncodedContent content=new(parameters);
        using HttpResponseMessage response=await Client.PostAsync(registration.TokenEndpoint,content,cancellationToken).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode)
        {
            // Only refresh failures with 401, or 400 carrying invalid_grant, are reported as a
            // need to sign in again; any other failure is a plain IOException.
            if(parameters["grant_type"]=="refresh_token"&&response.StatusCode==HttpStatusCode.Unauthorized)
                throw new CloudAuthenticationRequiredException("Die Anmeldung bei "+registration.Provider+" ist abgelaufen.");
            if(parameters["grant_type"]=="refresh_token"&&response.StatusCode==HttpStatusCode.BadRequest
                &&await response.Content.ReadFromJsonAsync<TokenError>(cancellationToken).ConfigureAwait(false) is { Error:"invalid_grant" })
                throw new CloudAuthenticationRequiredException("Die Anmeldung bei "+registration.Provider+" ist abgelaufen.");
            throw new IOException(registration.Provider+" konnte die Anmeldung nicht bestätigen. Prüfe die App-Einstellungen und melde dich erneut an.");
        }
        Tokens? tokens=await response.Content.ReadFromJsonAsync<Tokens>(cancellationToken).ConfigureAwait(false);
        // The access token must be non-blank and contain no whitespace, expires_in must be
        // positive, and token_type must be bearer in any letter case.
        if(tokens==null||string.IsNullOrWhiteSpace(tokens.AccessToken)||tokens.AccessToken.Any(char.IsWhiteSpace)||tokens.ExpiresIn<=0
            ||!string.Equals(tokens.TokenType,"bearer",StringComparison.OrdinalIgnoreCase))
            throw new IOException(registration.Provider+" hat keine gültige Anmeldung zurückgegeben.");
        return tokens;
    }
    private static DateTimeOffset GetExpiry(Tokens tokens)
        => DateTimeOffset.UtcNow.AddSeconds(Math.Max(0,tokens.ExpiresIn-60));
    private static bool IsValidRefreshToken(string? token)
        => token is { Length:>0 and <=32768 }&&!token.Any(char.IsWhiteSpace)&&!token.Any(char.IsControl);
    private static string NewVerifier()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private static HttpClient CreateClient()
    {
        // Redirects and cookies are off, and responses are capped at 64 KiB with a 30-second
        // timeout.
        HttpClient client=new(new SocketsHttpHandler{ AllowAutoRedirect=false,UseCookies=false });
        client.MaxResponseContentBufferSize=64*1024;client.Timeout=TimeSpan.FromSeconds(30);
        return client;
    }
    internal sealed record Registration(string Provider,string ClientId,Uri AuthorizationEndpoint,Uri TokenEndpoint,string Scope,IReadOnlyDictionary<string,string> AuthorizationOptions,Uri? FixedCallback=null,string? ClientSecret=null,bool UsePkce=true,bool SendRedirectUriOnExchange=true);
    /// <summary>
    /// A response without refresh_token leaves RefreshToken null, which IsValidRefreshToken
    /// rejects.
    /// </summary>
    private sealed record Tokens([property:JsonPropertyName("access_token")]string AccessToken,[property:JsonPropertyName("refresh_token")]string RefreshToken,[property:JsonPropertyName("expires_in")]int ExpiresIn,[property:JsonPropertyName("token_type")]string TokenType);
    private sealed record TokenError([property:JsonPropertyName("error")]string? Error);
}
