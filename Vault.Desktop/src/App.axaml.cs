/*
 * Configures the Avalonia application. It sets German as the default UI culture before loading
 * XAML and offers a converter that prints key gestures with German key names. At startup on a
 * desktop lifetime it applies the saved light theme, queues any file named in the arguments and
 * decides whether the main window is shown. On Windows it keeps listening for later launches and,
 * on the UI thread, brings the existing window forward and queues their file until the app exits.
 */
using System.Runtime.InteropServices;
using Avalonia;
using static Avalonia.Controls.Window;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Vault.Core;

namespace Vault.Desktop;

public sealed class App : Application
{
    public override void Initialize()
    {
        // Set before the XAML load so that the markup loaded next already finds German as the
        // default UI culture.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// German display names for keys, used only through GermanKeyGestures; the four trailing
    /// strings label the modifier keys.
    /// </summary>
    static readonly KeyGestureFormatInfo GermanKeys = new(
        new Dictionary<Key, string>
        {
            [Key.Back] = "Rücktaste",
            [Key.Delete] = "Entf",
            [Key.Insert] = "Einfg",
            [Key.Enter] = "Eingabe",
            [Key.Home] = "Pos1",
            [Key.End] = "Ende",
            [Key.PageUp] = "Bild↑",
            [Key.PageDown] = "Bild↓",
            [Key.Space] = "Leerzeichen",
            [Key.Left] = "←",
            [Key.Right] = "→",
            [Key.Up] = "↑",
            [Key.Down] = "↓"
        },
        "Win",
        "Strg",
        "Alt",
        "Umschalt");

    /// <summary>
    /// A null gesture gives an empty string, so a binding to a command without a gesture shows
    /// nothing.
    /// </summary>
    public static FuncValueConverter<KeyGesture?, string> GermanKeyGestures { get; } =
        new(gesture => gesture?.ToString("p", GermanKeys) ?? "");

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (DesktopPreferences.Local.IsLightTheme()) RequestedThemeVariant = ThemeVariant.Light;
            var window = new MainWindow();
            var launchFile = Program.LaunchFile(desktop.Args);
            if (launchFile != null) window.QueueLaunchFile(launchFile);
            // The result tells whether the window lives in the notification area, which the
            // autostart check below needs.
            var isTray = window.SetNotificationArea(DesktopPreferences.Local.UseNotificationArea(), desktop);
            // After a Windows autostart with the notification area on, the window stays hidden.
            if (!(OperatingSystem.IsWindows() && isTray &&
                  desktop.Args is ["--windows-start"])) desktop.MainWindow = window;
            // On Windows a later start (a double-clicked vault file, say) hands its file to this window.
            if (OperatingSystem.IsWindows())
            {
                // Exit cancels this token, which ends the listener and lets callbacks posted
                // earlier see that the app is closing.
                var lifetime = new CancellationTokenSource();
                var stopping = lifetime.Token;
                desktop.Exit += (_, _) =>
                {
                    lifetime.Cancel();
                    lifetime.Dispose();
                };
                _ = WindowsDesktopLaunch.ListenAsync(file => Dispatcher.UIThread.Post(() =>
                {
                    // A post queued before Exit can still run afterwards, and it is dropped here
                    // instead of showing the window again.
                    if (stopping.IsCancellationRequested) return;
                    window.ShowExistingWindow(desktop);
                    if (file != null) window.QueueLaunchFile(file);
                }), stopping);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal void SetTheme(bool dark) =>
        RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
}
