/*
 * Wraps an MSAL public client for OneDrive access and keeps its token cache as bytes that the
 * caller stores. SignInAsync runs an interactive browser sign-in and keeps the serialized cache,
 * which ExportRememberedLogin returns. Restore builds a client that loads saved bytes on its first
 * cache access. After either, OnCacheChanged swaps in a hook that passes later cache changes to a
 * save callback. GetAccessTokenAsync gets tokens silently and turns MSAL failures into app
 * exceptions, and DisconnectAsync stops saving and removes the cached accounts.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Identity.Client;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>Die Microsoft-Anmeldung ausschließlich innerhalb des verschlüsselten Profils.</summary>
internal sealed class OneDriveSession(IPublicClientApplication application, IAccount? account)
{
    /// <summary>Die Client-ID der App-Registrierung.</summary>
    internal static readonly Guid DefaultClientId = new("00000000-0000-0000-0000-000000000000");
    /// <summary>
    /// The Graph AppFolder scope limits file access to the app's own OneDrive folder.
    /// </summary>
    private static readonly string[] Scopes = ["https://graph.microsoft.com/Files.ReadWrite.AppFolder"];

    /// <summary>
    /// For a restored session this stays null until GetAccessTokenAsync has resolved the account.
    /// </summary>
    internal string? AccountName => account?.Username;

    /// <summary>
    /// The cache as serialized after sign-in. MSAL serializes only inside a cache notification.
    /// </summary>
    private byte[] signedInCache = [];

    internal static async Task<OneDriveSession> SignInAsync(Guid clientId, CancellationToken cancellationToken)
    {
        IPublicClientApplication application = BuildApplication(clientId);
        // The callback overwrites state on every cache access, so after ExecuteAsync it holds the
        // cache as this sign-in last left it.
        byte[] state = [];
        application.UserTokenCache.SetAfterAccess(args => state = args.TokenCache.SerializeMsalV3());
        // The system browser is used instead of an embedded view, and the account picker appears
        // even if an account is cached.
        AuthenticationResult result = await application
            .AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(cancellationToken);
        if (result.Account is null)
        {
            throw new IOException("Microsoft hat kein Konto für die OneDrive-Verbindung zurückgegeben.");
        }

        // signedInCache is a snapshot taken here; the capture hook stays registered until
        // OnCacheChanged replaces it.
        return new OneDriveSession(application, result.Account) { signedInCache = state };
    }

    internal byte[] ExportRememberedLogin()
    {
        return signedInCache;
    }

    /// <summary>Übernimmt die von Token-Erwerb und Erneuerung geänderte Anmeldung in die verschlüsselte Datei.</summary>
    internal void OnCacheChanged(Action<byte[]> save)
    {
        // Replaces the earlier after-access hook; only accesses that changed the cache, such as a
        // token refresh, are serialized and saved.
        application.UserTokenCache.SetAfterAccess(args =>
        {
            if (args.HasStateChanged)
            {
                save(args.TokenCache.SerializeMsalV3());
            }
        });
    }

    /// <summary>
    /// Deserialization runs later inside the callback, so a corrupt payload is not caught here but
    /// on the first cache access.
    /// </summary>
    internal static OneDriveSession? Restore(Guid clientId, byte[] payload)
    {
        try
        {
            IPublicClientApplication application = BuildApplication(clientId);
            // The true argument clears existing cache contents, so the payload fully replaces
            // them. MSAL loads it on the first cache access; later accesses keep their own state.
            byte[]? pending = payload;
            application.UserTokenCache.SetBeforeAccess(args =>
            {
                // Interlocked.Exchange hands out the payload exactly once even if two accesses
                // race, so a later access cannot reload old bytes over refreshed tokens.
                if (Interlocked.Exchange(ref pending, null) is { } state) args.TokenCache.DeserializeMsalV3(state, true);
            });
            // Das Konto wird beim ersten Tokenabruf aus dem Cache ermittelt.
            return new OneDriveSession(application, null);
        }
        catch (Exception exception) when (exception is JsonException or MsalException or ArgumentException)
        {
            return null; // Eine defekte Anmeldung darf den normalen Vault-Start nicht blockieren.
        }
    }

    /// <summary>
    /// The common authority admits any tenant, and a plain localhost redirect lets the
    /// system-browser flow receive the reply.
    /// </summary>
    private static IPublicClientApplication BuildApplication(Guid clientId)
    {
        return PublicClientApplicationBuilder
            .Create(clientId.ToString())
            .WithAuthority("https://login.microsoftonline.com/common", true)
            .WithRedirectUri("http://localhost")
            .Build();
    }

    internal async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        try
        {
            // For a restored session exactly one cached account is used; zero or several make the
            // saved login invalid, and Take(2) is enough to tell one from many.
            account ??= (await application.GetAccountsAsync().ConfigureAwait(false))
                .Take(2).ToArray() switch { [var onlyAccount] => onlyAccount, _ => null }
                ?? throw new CloudAuthenticationRequiredException(
                    "Die gespeicherte OneDrive-Anmeldung ist ungültig.");
            return (await application.AcquireTokenSilent(Scopes, account)
                .ExecuteAsync(cancellationToken).ConfigureAwait(false)).AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // A required UI prompt means silent renewal is impossible and the caller must sign in
            // again; other MSAL errors become an IOException.
            throw new CloudAuthenticationRequiredException("Die Microsoft-Anmeldung ist abgelaufen.");
        }
        catch (MsalException)
        {
            throw new IOException("Das OneDrive-Zugriffstoken konnte nicht erneuert werden. " +
                                  "Melde dich erneut bei Microsoft an.");
        }
    }

    internal async Task DisconnectAsync()
    {
        // Clearing the save hook first keeps the removals below from passing an emptied cache to
        // the earlier save callback.
        application.UserTokenCache.SetAfterAccess(_ => { });
        IEnumerable<IAccount> accounts = await application.GetAccountsAsync().ConfigureAwait(false);
        foreach (IAccount cachedAccount in accounts)
        {
            // This removes accounts only from this client's cache; bytes the caller saved earlier
            // are not touched here.
            await application.RemoveAsync(cachedAccount).ConfigureAwait(false);
        }
    }
}
