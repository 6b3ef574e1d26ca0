using Avalonia;

namespace Vault.Desktop;

internal static class Program
{
    /// <summary>
    /// A browser that starts the program as its native-messaging host gets the host on standard
    /// input and output and no window. Any other start opens the window.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (IsBrowserHost(args))
        {
            BrowserMessaging.RunHostAsync().GetAwaiter().GetResult();
            return;
        }
        // A second start on Windows hands its file to the running window and ends.
        if (OperatingSystem.IsWindows() && WindowsDesktopLaunch.TrySend(LaunchFile(args))) return;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();

    /// <summary>
    /// The .pvault or .pvkey file given as the only argument, for example by a double click in the
    /// file manager. The argument that Windows passes at sign-in is no file.
    /// </summary>
    internal static string? LaunchFile(string[] args) =>
        args is [var path] && path != "--windows-start" ? Path.GetFullPath(path) : null;

    /// <summary>
    /// Chrome and Edge pass the calling extension's origin first (on Windows followed by
    /// --parent-window); Firefox passes the path of the host manifest and the extension id.
    /// </summary>
    private static bool IsBrowserHost(string[] args) =>
        args is [var origin, ..] && string.Equals(origin, BrowserMessaging.ExtensionOrigin, StringComparison.Ordinal) ||
        args is [var manifest, var extension] && BrowserMessaging.IsFirefoxHostManifest(manifest) &&
        string.Equals(extension, BrowserMessaging.FirefoxExtensionId, StringComparison.Ordinal);
}
