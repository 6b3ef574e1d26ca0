using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace Vault.Desktop;

/// <summary>
/// A browser that links and the extensions page can be opened in. Installed browsers are found
/// through their StartMenuInternet registration, whose key name starts with keyPrefix.
/// </summary>
internal sealed class WindowsBrowserChoice(string id, string name, string keyPrefix, string extensionsPage)
{
    private const string StartMenuInternet = @"Software\Clients\StartMenuInternet";

    internal static IReadOnlyList<WindowsBrowserChoice> All { get; } =
    [
        new("chrome", "Google Chrome", "Google Chrome", "chrome://extensions/"),
        new("edge", "Microsoft Edge", "Microsoft Edge", "edge://extensions/"),
        new("opera", "Opera", "Opera", "opera://extensions/"),
        new("firefox", "Firefox", "Firefox", "about:addons")
    ];

    internal string Id { get; } = id;
    internal string Name { get; } = name;

    [SupportedOSPlatform("windows")]
    internal static IEnumerable<WindowsBrowserChoice> Installed() =>
        All.Where(browser => browser.Executable() is not null).ToList();

    /// <summary>
    /// Opens the extensions page, where the extension at extensionPath is loaded by hand; the page
    /// itself takes no path.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal bool OpenExtensionsPage(string extensionPath) => Open(extensionsPage);

    /// <summary>
    /// False when the browser is not installed or could not be started.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal bool OpenWebLink(Uri address) => Open(address.AbsoluteUri);

    public override string ToString() => Name;

    [SupportedOSPlatform("windows")]
    private bool Open(string argument)
    {
        if (Executable() is not { } executable)
        {
            return false;
        }
        try
        {
            var start = new ProcessStartInfo(executable) { UseShellExecute = false };
            start.ArgumentList.Add(argument);
            // Disposing the handle does not end the browser.
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The browser's executable from its open command, per user first, then for the machine.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private string? Executable()
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var clients = hive.OpenSubKey(StartMenuInternet);
                foreach (var client in clients?.GetSubKeyNames() ?? [])
                {
                    if (!client.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    using var command = clients!.OpenSubKey(client + @"\shell\open\command");
                    // The command is the quoted executable path, sometimes followed by arguments.
                    if (command?.GetValue(null) is not string line) continue;
                    var path = line.StartsWith('"') ? line[1..].Split('"')[0] : line.Split(' ')[0];
                    if (File.Exists(path)) return path;
                }
            }
            catch (Exception error) when (error is SecurityException or IOException or UnauthorizedAccessException)
            {
            }
        }
        return null;
    }
}
