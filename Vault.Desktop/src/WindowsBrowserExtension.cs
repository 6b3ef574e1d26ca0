using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Vault.Desktop;

/// <summary>
/// Registers the native-messaging host for the current user: a host manifest for the Chromium
/// browsers (Chrome and Opera read Chrome's key, Edge its own) and one for Firefox, both starting
/// this executable, which then runs BrowserMessaging.RunHostAsync.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsBrowserExtension
{
    private const string ChromiumHostFile = "browser-host.json";

    private static readonly string[] ChromiumKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\",
        @"Software\Microsoft\Edge\NativeMessagingHosts\"
    ];

    private const string FirefoxKey = @"Software\Mozilla\NativeMessagingHosts\";

    /// <summary>
    /// Writes the manifests into the settings folder, points the browsers' registry keys at them
    /// and returns the extension folder in the program folder that the browser loads.
    /// </summary>
    internal static string RegisterForCurrentUser()
    {
        var program = Environment.ProcessPath ?? throw new IOException("Der Programmpfad ist unbekannt.");
        var directory = DesktopPreferences.Local.SettingsDirectory;
        Directory.CreateDirectory(directory);

        // Chromium browsers name the allowed callers by origin, Firefox by extension id.
        string WriteManifest(string file, string allowedKey, string allowed)
        {
            var manifest = Path.Combine(directory, file);
            File.WriteAllText(manifest, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["name"] = BrowserMessaging.Name,
                ["description"] = "Samabhash",
                ["path"] = program,
                ["type"] = "stdio",
                [allowedKey] = new[] { allowed }
            }));
            return manifest;
        }
        var chromium = WriteManifest(ChromiumHostFile, "allowed_origins", BrowserMessaging.ExtensionOrigin);
        var firefox = WriteManifest(BrowserMessaging.FirefoxHostFile, "allowed_extensions", BrowserMessaging.FirefoxExtensionId);

        foreach (var key in ChromiumKeys)
        {
            using var host = Registry.CurrentUser.CreateSubKey(key + BrowserMessaging.Name);
            host.SetValue(null, chromium);
        }
        using (var host = Registry.CurrentUser.CreateSubKey(FirefoxKey + BrowserMessaging.Name))
        {
            host.SetValue(null, firefox);
        }
        return Path.Combine(AppContext.BaseDirectory, "Browser-Erweiterung");
    }
}
