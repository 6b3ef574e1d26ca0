/*
 * Checks for a newer release and lists its setup and portable packages with their sizes. It can
 * also hand a downloaded setup to an in-app update by closing with a ManagedUpdate result, or save
 * a package into a folder the user picks. Every operation runs through RunAsync, which locks the
 * buttons, shows a status and turns exceptions into messages. On close, the shared lifetime token
 * cancels pending work, and the closed flag keeps later continuations away from the controls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using Vault.Core;

namespace Vault.Desktop;

sealed partial class UpdateWindow : Window
{
    /// <summary>
    /// Each RunAsync action receives this token, so closing the window cancels a running check or
    /// download.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly UpdateClient updateClient = CreateClient();
    readonly DesktopPreferences preferences;
    /// <summary>
    /// Null when the edition of this copy is not detected; the in-app update is then hidden and
    /// ApplyClicked does nothing.
    /// </summary>
    readonly UpdateEdition? edition = ManagedUpdate.DetectEdition();
    UpdateRelease? release;
    /// <summary>
    /// Checked after each await, because a continuation can resume after the window has closed and
    /// the client has been disposed.
    /// </summary>
    bool closed;

    internal UpdateWindow(DesktopPreferences preferences, UpdateRelease? knownRelease, bool atStartup)
    {
        this.preferences = preferences;
        InitializeComponent();
        CurrentVersion.Text = $"Aktuelle Version {Current.ToString(3)}";
        StartupCheck.IsChecked = preferences.CheckForUpdatesAtStartup();
        // At startup the window opens only to offer an update, so it is relabelled and the manual
        // check button is hidden.
        if (atStartup)
        {
            Title = "Samabhash-Update verfügbar";
            Heading.Text = "Update verfügbar";
            CloseUpdate.Content = "Später";
            Check.IsVisible = false;
        }
        if (knownRelease is null)
        {
            // With no release passed in, the check starts once the window has opened.
            Opened += async (_, _) => await CheckAsync();
        }
        else
        {
            ShowRelease(knownRelease);
        }
        // Order matters: closed is set first so resuming continuations stop, then work is
        // cancelled, and only then are the client and token source disposed.
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            updateClient.Dispose();
            lifetime.Dispose();
        };
    }

    /// <summary>
    /// ToString(3) shows major.minor.build, for example 1.4.2 for 1.4.2.0.
    /// </summary>
    internal static Version Current { get; } = typeof(UpdateWindow).Assembly.GetName().Version!;
    internal UpdateRelease? AvailableRelease => release;

    internal static UpdateClient CreateClient()
    {
        // The embedded key text is passed to the UpdateClient; the handler disables redirects and
        // cookies.
        using var keyStream = typeof(UpdateWindow).Assembly.GetManifestResourceStream("Samabhash.UpdatePublicKey")!;
        using var reader = new StreamReader(keyStream);
        return new UpdateClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }, reader.ReadToEnd());
    }

    async Task CheckAsync()
    {
        // Cleared first so the download buttons and AvailableRelease see no release while checking
        // or when nothing is found.
        release = null;
        Packages.IsVisible = SavedPath.IsVisible = false;
        await RunAsync("Updateangebot wird geprüft …", async token =>
        {
            var found = await updateClient.CheckAsync(Current, token);
            if (closed) return;
            if (found is null)
            {
                UpdateStatus.Text = "Deine Version ist aktuell.";
                return;
            }
            ShowRelease(found);
        });
    }

    void ShowRelease(UpdateRelease found)
    {
        release = found;
        UpdateStatus.Text = $"Version {found.Version.ToString(3)} ist verfügbar.";
        // The in-app update needs a setup that supports it and a known edition of this copy.
        ManagedActions.IsVisible = found.ManagedSetup && edition is not null;
        Apply.Content = edition == UpdateEdition.Portable ? "Portable Ausgabe aktualisieren" : "Update installieren";
        Setup.Content = $"Windows-Setup herunterladen ({Size(found.Setup)})";
        Portable.Content = $"Portables ZIP herunterladen ({Size(found.Portable)})";
        Packages.IsVisible = true;
    }

    async void ApplyClicked(object? sender, RoutedEventArgs e)
    {
        // Needs a release whose setup supports the managed update and a detected edition;
        // otherwise the click is ignored.
        if (release is not { ManagedSetup: true } available ||
            edition is not { } target)
        {
            return;
        }
        SavedPath.IsVisible = false;
        await RunAsync("Update wird heruntergeladen und geprüft …", async token =>
        {
            var directory = Directory.CreateTempSubdirectory("samabhash-update-").FullName;
            string? installer = null;
            var handedOff = false;
            try
            {
                installer = await updateClient.DownloadAsync(available.Setup, directory, token);
                if (closed) return;
                // From here the ManagedUpdate owns the installer and its directory. Before this
                // point, failure, cancellation or a closed window lets finally delete them, with
                // installer still null if the download failed.
                handedOff = true;
                // Closing with a result returns the ManagedUpdate to the code that showed this
                // window.
                Close(new ManagedUpdate(installer, available.Setup, target));
            }
            finally
            {
                if (!handedOff) ManagedUpdate.RemoveDownload(directory, installer);
            }
        });
    }

    void StartupCheckClicked(object? sender, RoutedEventArgs e)
    {
        // A false return means saving failed, so the checkbox falls back to the stored value.
        if (preferences.SetCheckForUpdatesAtStartup(StartupCheck.IsChecked == true)) return;
        StartupCheck.IsChecked = preferences.CheckForUpdatesAtStartup();
        UpdateStatus.Text = "Die Einstellung für die automatische Suche konnte nicht gespeichert werden.";
    }

    async Task DownloadAsync(UpdatePackage package, bool portable)
    {
        // Restored if the folder picker is cancelled, so the prompt does not linger.
        var previousStatus = UpdateStatus.Text;
        SavedPath.IsVisible = false;
        await RunAsync("Wähle einen Ordner für den Download.", async token =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Ordner für den Samabhash-Download wählen" });
            if (closed) return;
            if (folders.Count == 0)
            {
                UpdateStatus.Text = previousStatus;
                return;
            }
            // A picked folder without a local path throws, and RunAsync shows the message.
            var destination = folders[0].TryGetLocalPath() ?? throw new IOException("Wähle einen Ordner mit Dateisystempfad.");
            // Progress is shown only now, because RunAsync was told not to show it during the
            // picker.
            Progress.IsVisible = true;
            UpdateStatus.Text = "Paket wird heruntergeladen und geprüft …";
            var path = await updateClient.DownloadAsync(package, destination, token);
            if (closed) return;
            UpdateStatus.Text = portable
                ? "ZIP geprüft und gespeichert. Beende Samabhash und entpacke das ZIP in deinen bisherigen Programmordner. Bestätige das Ersetzen der Programmdateien. Einstellungen, Vorlagen und Tresore bleiben erhalten."
                : "Setup geprüft und gespeichert. Beende Samabhash und starte anschließend das Setup.";
            SavedPath.Text = path;
            SavedPath.IsVisible = true;
        }, showProgress: false);
    }

    async Task RunAsync(string status, Func<CancellationToken, Task> action, bool showProgress = true)
    {
        Apply.IsEnabled = Setup.IsEnabled = Portable.IsEnabled = Check.IsEnabled = CloseUpdate.IsEnabled = false;
        Progress.IsVisible = showProgress;
        UpdateStatus.Text = status;
        try
        {
            // Cancellation is swallowed only when the window closed; any other cancellation
            // reaches the general catch and is shown.
            await action(lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Closing the window is the cancellation boundary.
        }
        catch (Exception exception)
        {
            // Network failures get a fixed message; other exceptions show their own message.
            UpdateStatus.Text = exception is HttpRequestException ?
                "Der Updateserver konnte nicht erreicht werden. Deine Programmdateien wurden nicht verändert." :
                exception.Message;
        }
        finally
        {
            // After closing, the controls are left alone.
            if (!closed)
            {
                Apply.IsEnabled = Setup.IsEnabled = Portable.IsEnabled = Check.IsEnabled = CloseUpdate.IsEnabled = true;
                Progress.IsVisible = false;
            }
        }
    }

    /// <summary>
    /// Decimal megabytes in German format: 52,345,678 bytes gives "52,3 MB".
    /// </summary>
    static string Size(UpdatePackage package) =>
        $"{(package.Bytes / 1_000_000.0).ToString("N1", CultureInfo.GetCultureInfo("de-DE"))} MB";

    async void CheckClicked(object? sender, RoutedEventArgs e) => await CheckAsync();
    async void SetupClicked(object? sender, RoutedEventArgs e)
    {
        // The click is ignored until a release is known.
        if (release is { } available) await DownloadAsync(available.Setup, false);
    }

    async void PortableClicked(object? sender, RoutedEventArgs e)
    {
        if (release is { } available) await DownloadAsync(available.Portable, true);
    }
    void CloseClicked(object? sender, RoutedEventArgs e) => Close();
}
