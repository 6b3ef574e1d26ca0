/*
 * Builds the Dropbox OAuth settings that BrowserOAuthSession uses, pairing Dropbox's authorize and
 * token endpoints with file read and write scopes and a loopback callback.
 */
using System;
using System.Collections.Generic;

namespace Vault.Desktop;

internal static class DropboxSession
{
    internal const string DefaultAppKey = "YOUR_DROPBOX_APP_KEY";
    /// <summary>
    /// Loopback redirect target, passed into the registration as its callback URI.
    /// </summary>
    internal const string CallbackAddress = "http://127.0.0.1:53684/dropbox/callback";

    internal static BrowserOAuthSession.Registration Registration(string appKey)
    {
        return new BrowserOAuthSession.Registration(
            "Dropbox",
            appKey,
            new Uri("https://www.dropbox.com/oauth2/authorize"),
            new Uri("https://api.dropboxapi.com/oauth2/token"),
            "files.content.read files.content.write",
            new Dictionary<string, string>
            {
                ["token_access_type"] = "offline"
            },
            new Uri(CallbackAddress),
            null,
            true,
            true);
    }
}
