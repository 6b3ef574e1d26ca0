using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vault.Desktop;

// A single user-supplied OAuth desktop client. The optional secret is kept
// as its standard Google form field.
internal sealed record GoogleDriveRegistration(
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("client_secret")] string? ClientSecret)
{
    // Google's current Desktop-client syntax, upper-bounded enough to contain
    // untrusted configuration while avoiding network IO.
    internal bool IsValid =>
        ClientId is { Length: > 22 and <= 256 } &&
        ClientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal) &&
        ClientId.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_') &&
        ClientSecret is not { Length: > 512 } &&
        !(ClientSecret?.Any(char.IsControl) ?? false);

    /// <summary>
    /// Built anew on each access. The drive.appdata scope limits access to the app's hidden
    /// app-data folder. access_type=offline asks Google for a refresh token, and prompt=consent
    /// forces the consent screen so a repeat sign-in still returns one.
    /// </summary>
    internal BrowserOAuthSession.Registration Registration => new(
        "Google",
        ClientId,
        new Uri("https://accounts.google.com/o/oauth2/v2/auth"),
        new Uri("https://oauth2.googleapis.com/token"),
        "https://www.googleapis.com/auth/drive.appdata",
        new Dictionary<string, string> { ["access_type"] = "offline", ["prompt"] = "consent select_account" },
        null,
        ClientSecret,
        true,
        true);
}
