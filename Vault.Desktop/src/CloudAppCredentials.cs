using System.Linq;
using System.Text.Json.Serialization;

namespace Vault.Desktop;

/// <summary>
/// The OAuth client registered for this app with a provider, as entered through the UI —
/// the credential signing-in needs, for providers whose client is this app's to name (Box,
/// STRATO HiDrive). A client secret embedded in a desktop binary is public the moment the
/// binary ships, so it is treated as such here.
/// </summary>
internal sealed class CloudAppCredentials
{
    /// <summary>
    /// The JSON key stays client_id whatever this property is called, so renaming it leaves
    /// serialized data unchanged.
    /// </summary>
    [JsonPropertyName("client_id")]
    public string? ClientId { get; init; }

    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; init; }

    /// <summary>
    /// Both values must pass. ForBox and ForStrato pass ClientId with the null-forgiving operator,
    /// so check this before calling them.
    /// </summary>
    internal bool IsValid => IsValidValue(ClientId) && IsValidValue(ClientSecret);

    /// <summary>
    /// Requires 1 to 512 characters, all printable ASCII from '!' to '~', so spaces, control
    /// characters, non-ASCII text and null all fail.
    /// </summary>
    private static bool IsValidValue(string? value) =>
        value is not null
        && value.Length is > 0 and <= 512
        && value.All(character => character is >= '!' and <= '~');

    /// <summary>
    /// The session registration for Box's flow: a listener on Box's own port (53685) and
    /// Box's fixed callback address — Box matches the redirect_uri exactly — with the secret,
    /// because Box's token endpoint wants it wherever a secret exists at all.
    /// </summary>
    internal BrowserOAuthSession.Registration ForBox() => new(
        "Box",
        ClientId!,
        new Uri("https://account.box.com/api/oauth2/authorize"),
        new Uri("https://api.box.com/oauth2/token"),
        Scope: "",
        AuthorizationOptions: new Dictionary<string, string>(),
        FixedCallback: new Uri("http://127.0.0.1:53685/box/callback"),
        ClientSecret: ClientSecret,
        UsePkce: false,
        SendRedirectUriOnExchange: true);

    /// <summary>
    /// The session registration for STRATO's flow: the drive's own scope is asked; the
    /// login page is requested in German, so the language query goes along; the listener
    /// takes any path but is bound on this app's port (53686), so the registered
    /// redirect_uri matches exactly; and the token endpoint gets the app's secret.
    /// </summary>
    internal BrowserOAuthSession.Registration ForStrato() => new(
        "STRATO HiDrive",
        ClientId!,
        new Uri("https://my.hidrive.com/client/authorize"),
        new Uri("https://my.hidrive.com/oauth2/token"),
        Scope: "user,rw",
        AuthorizationOptions: new Dictionary<string, string> { ["lang"] = "de" },
        FixedCallback: new Uri("http://localhost:53686/"),
        ClientSecret: ClientSecret,
        UsePkce: false,
        SendRedirectUriOnExchange: false);
}
