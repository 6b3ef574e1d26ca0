/*
 * Settings window for the desktop app. Load fills the controls from DesktopPreferences and from
 * values passed by the caller, and keeps that preferences object and the saveOptions callback.
 * SaveClicked first runs SaveAutoOpenSettingsAsync for the auto-open vault section, which is made
 * visible only on Windows. Only if that succeeds does it build an Options record with
 * CurrentOptions and hand it to the callback. The savingAutoOpen flag blocks a second save and
 * closing the window while that async save runs. autoOpenVault holds the stored auto-open entry so
 * edits can be compared against it. Window-level handlers clear the save status on any edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Vault.Desktop;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Auto-open entry last read from or written to preferences. It is null when none is stored or
    /// after ForgetAutoOpenVault, and SameAutoOpenFiles compares the text boxes against it.
    /// </summary>
    private DesktopPreferences.AutoOpenVault? autoOpenVault;
    /// <summary>
    /// True only while SaveAutoOpenSettingsAsync runs. It makes a second save return false, makes
    /// SaveClicked do nothing and cancels window closing.
    /// </summary>
    private bool savingAutoOpen;

    /// <summary>
    /// Supplied by Load and returns false when part of the options could not be saved. While it is
    /// null, SaveClicked does nothing.
    /// </summary>
    private Func<Options, bool>? saveOptions;
    private DesktopPreferences? preferences;
    /// <summary>
    /// Null means the default backup directory. The text box then shows the default path, but only
    /// this field goes into Options, so the default is never stored as a custom folder.
    /// </summary>
    private string? customBackupDirectory;
    /// <summary>
    /// Called once from the constructor, after InitializeComponent has created the named controls.
    /// </summary>
    private void InitializeAutoOpenSettings()
    {
        PasswordEye.Connect(AutoOpenPassword, AutoOpenPasswordEye, "Masterpasswort für automatisches Öffnen");
        VirtualKeyboard.Connect(AutoOpenPassword, AutoOpenKeyboard, "Masterpasswort für automatisches Öffnen");
        AutoOpenEnabled.IsCheckedChanged += (_, _) =>
        {
            // Unchecking hides the credential fields and wipes any typed master password so it is
            // not kept in the box.
            AutoOpenCredentials.IsVisible = AutoOpenEnabled.IsChecked == true;
            if (!AutoOpenCredentials.IsVisible)
                AutoOpenPassword.Text = "";
            AutoOpenStatus.Text = "";
        };
        AutoOpenPath.TextChanged += (_, _) =>
        {
            // The "password saved" hint stays visible only while both paths still match the stored
            // entry, because the stored password belongs to those exact files.
            AutoOpenPasswordSaved.IsVisible = SameAutoOpenFiles();
            AutoOpenStatus.Text = "";
        };
        AutoOpenKeyPath.TextChanged += (_, _) =>
        {
            AutoOpenPasswordSaved.IsVisible = SameAutoOpenFiles();
            AutoOpenStatus.Text = "";
        };
        // Closing is cancelled while the auto-open save is awaited. The |= keeps a cancellation
        // set by any other handler.
        Closing += (_, e) => e.Cancel |= savingAutoOpen;
        // Clears the typed master password when the window closes.
        Closed += (_, _) => AutoOpenPassword.Text = "";
    }

    /// <summary>
    /// Does nothing off Windows or before Load has set preferences. A stored entry wins over the
    /// suggested paths. Example: with nothing stored and suggestedPath "a.pvault", the path box
    /// gets "a.pvault" while the checkbox stays unchecked.
    /// </summary>
    internal void LoadAutoOpenSettings(string? suggestedPath, string? suggestedKeyPath)
    {
        if (!OperatingSystem.IsWindows() || preferences == null)
            return;
        autoOpenVault = preferences.GetAutoOpenVault();
        AutoOpenVaultSection.IsVisible = true;
        AutoOpenPath.Text = autoOpenVault?.Path ?? suggestedPath ?? "";
        // With a stored entry, its key path is used even when it is absent, so a vault saved
        // without a key file is never given the suggested key.
        AutoOpenKeyPath.Text = autoOpenVault != null ? autoOpenVault.KeyFilePath ?? "" : suggestedKeyPath ?? "";
        AutoOpenEnabled.IsChecked = autoOpenVault != null;
        AutoOpenPasswordSaved.IsVisible = autoOpenVault != null;
    }

    /// <summary>
    /// Compares the trimmed box texts with the stored entry, ignoring case. A missing stored key
    /// path counts as "", so an empty key box still matches. With no stored entry it always returns
    /// false.
    /// </summary>
    private bool SameAutoOpenFiles()
    {
        if (autoOpenVault == null)
            return false;
        return string.Equals(autoOpenVault.Path, AutoOpenPath.Text?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                autoOpenVault.KeyFilePath ?? "",
                AutoOpenKeyPath.Text?.Trim() ?? "",
                StringComparison.OrdinalIgnoreCase);
    }

    private async void PickAutoOpenVaultClicked(object? sender, RoutedEventArgs e)
    {
        await PickAutoOpenFileAsync(
            AutoOpenPath,
            "Tresordatei für automatisches Öffnen auswählen",
            [MainWindow.VaultFileType]);
    }

    private async void PickAutoOpenKeyClicked(object? sender, RoutedEventArgs e)
    {
        await PickAutoOpenFileAsync(
            AutoOpenKeyPath,
            "Schlüsseldatei für automatisches Öffnen auswählen",
            [MainWindow.KeyFileType, FilePickerFileTypes.All]);
    }

    /// <summary>
    /// Offers one file. Cancelling leaves the box unchanged, and a picked item with no local path
    /// clears it to "". Picker failures appear as an error in AutoOpenStatus.
    /// </summary>
    private async Task PickAutoOpenFileAsync(TextBox input, string title, IReadOnlyList<FilePickerFileType> filters)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = filters
            });
            if (files.Count > 0)
            {
                input.Text = files[0].TryGetLocalPath() ?? "";
                input.Focus();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AutoOpenStatus.Classes.Set("error", true);
            AutoOpenStatus.Text = "Die Datei konnte nicht ausgewählt werden.";
        }
    }

    /// <summary>
    /// Returns true when there is nothing to save, when the entry was forgotten, kept or saved. It
    /// returns false on re-entry or on any caught failure, and SaveClicked continues only on true.
    /// </summary>
    private async Task<bool> SaveAutoOpenSettingsAsync()
    {
        if (savingAutoOpen)
            return false;
        // A hidden section (off Windows or before Load) counts as success, so the other settings
        // still get saved.
        if (!AutoOpenVaultSection.IsVisible || preferences == null)
            return true;
        savingAutoOpen = true;
        // Disables the whole window for the duration of the await. The finally block re-enables it
        // on every path, including the early returns inside try.
        IsEnabled = false;
        AutoOpenStatus.Classes.Set("error", false);
        AutoOpenStatus.Text = "";
        try
        {
            if (AutoOpenEnabled.IsChecked != true)
            {
                // Unchecking the option deletes the stored entry instead of just hiding it.
                preferences.ForgetAutoOpenVault();
                autoOpenVault = null;
                AutoOpenPasswordSaved.IsVisible = false;
                return true;
            }

            var path = AutoOpenPath.Text?.Trim() ?? "";
            var keyPath = AutoOpenKeyPath.Text?.Trim();
            var password = AutoOpenPassword.Text ?? "";
            // Unchanged files and an empty password keep the stored entry as it is, so other
            // settings can be saved without retyping the master password.
            if (SameAutoOpenFiles() && password.Length == 0)
                return true;
            // These ArgumentExceptions are caught below, and their messages are shown as they
            // stand.
            if (!DesktopPreferences.AutoOpenVault.IsVaultPath(path))
                throw new ArgumentException("Wähle eine Tresordatei mit der Endung .pvault.");
            if (password.Length == 0)
                throw new ArgumentException("Gib das Masterpasswort für diese Tresordatei ein.");

            AutoOpenStatus.Text = "Dateien und Masterpasswort werden geprüft …";
            AutoOpenStatus.BringIntoView();
            // An empty or whitespace-only key path is passed as null. The boxes are then replaced
            // with the paths of the returned entry.
            var saved = await preferences.SaveAutoOpenVaultAsync(
                path,
                password,
                string.IsNullOrEmpty(keyPath) ? null : keyPath);
            autoOpenVault = saved;
            AutoOpenPath.Text = saved.Path;
            AutoOpenKeyPath.Text = saved.KeyFilePath ?? "";
            AutoOpenPasswordSaved.IsVisible = true;
            AutoOpenStatus.Text = "";
            return true;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException
            or IOException or InvalidDataException or UnauthorizedAccessException
            or NotSupportedException or System.Text.Json.JsonException)
        {
            AutoOpenStatus.Classes.Set("error", true);
            // AuthenticationTagMismatchException means the password (or the key file, if one is
            // typed) does not fit. Missing file or folder errors get their own text, argument and
            // data errors show their own message, and every other caught error gets a generic
            // text.
            AutoOpenStatus.Text = ex is System.Security.Cryptography.AuthenticationTagMismatchException
                ? string.IsNullOrWhiteSpace(AutoOpenKeyPath.Text)
                    ? "Das Masterpasswort passt nicht zu dieser Tresordatei."
                    : "Masterpasswort oder Schlüsseldatei passt nicht zu dieser Tresordatei."
                : ex is FileNotFoundException or DirectoryNotFoundException
                    ? "Die ausgewählte Tresordatei wurde nicht gefunden."
                    : ex is ArgumentException or InvalidDataException ? ex.Message
                        : "Die Einstellung für automatisches Öffnen konnte nicht gespeichert werden.";
            // Only a wrong password or key clears the password box, so the user must type it
            // again. Other errors keep it.
            if (ex is System.Security.Cryptography.AuthenticationTagMismatchException)
                AutoOpenPassword.Text = "";
            AutoOpenStatus.BringIntoView();
            return false;
        }
        finally
        {
            IsEnabled = true;
            savingAutoOpen = false;
        }
    }

    /// <summary>
    /// Wires the auto-open controls before the window-level handlers, all before Load fills any
    /// values.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
        InitializeAutoOpenSettings();
        // Registered on the window, so these routed events from every child control clear the save
        // status on any toggle, selection, number or text change.
        AddHandler(ToggleButton.IsCheckedChangedEvent, ClearSaveStatus);
        AddHandler(SelectingItemsControl.SelectionChangedEvent, ClearSaveStatus);
        AddHandler(NumericUpDown.ValueChangedEvent, ClearSaveStatus);
        AddHandler(TextBox.TextChangingEvent, ClearSaveStatus);
        // Each minutes field can only be edited while its checkbox is on.
        ClipboardTimed.IsCheckedChanged += (_, _) => ClipboardMinutes.IsEnabled = ClipboardTimed.IsChecked == true;
        IdleLockEnabled.IsCheckedChanged += (_, _) => IdleLockMinutes.IsEnabled = IdleLockEnabled.IsChecked == true;
        // While a number field's text is no number, it shows App.axaml's "Gib eine gültige Zahl ein.".
        foreach (var field in new[] { IdleLockMinutes, ClipboardMinutes, BackupCount })
            field.PropertyChanged += (_, e) =>
            {
                // Parses with the field's own number style and format, so the error matches what
                // the control itself would accept. A null error clears the flag again.
                if (e.Property == NumericUpDown.TextProperty)
                    DataValidationErrors.SetError(field, decimal.TryParse(field.Text, field.ParsingNumberStyle, field.NumberFormat, out decimal _) ? null : new FormatException());
            };
        // These two handlers keep the rule that hiding on close requires the notification area.
        // Checking HideOnClose turns the area on, and turning the area off unchecks HideOnClose.
        HideOnClose.IsCheckedChanged += (_, _) =>
        {
            if (HideOnClose.IsChecked == true)
                NotificationArea.IsChecked = true;
        };
        NotificationArea.IsCheckedChanged += (_, _) =>
        {
            if (NotificationArea.IsChecked != true)
                HideOnClose.IsChecked = false;
        };
    }

    /// <summary>
    /// Two columns from 760 pixels up. Example: width 800 with an ItemSpacing of 16 gives
    /// Math.Floor(784 / 2) = 392 per card. Startup cards use this only on Windows and otherwise
    /// span the full width.
    /// </summary>
    private void SettingsLayoutSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        if (width <= 0)
            return;
        var cardWidth = width >= 760 ? Math.Floor((width - UtilityCards.ItemSpacing) / 2) : width;
        StartupCards.ItemWidth = OperatingSystem.IsWindows() ? cardWidth : width;
        UtilityCards.ItemWidth = cardWidth;
    }

    /// <summary>
    /// Must run before saving or before LoadAutoOpenSettings. preferences is assigned before
    /// SetBackupDirectory because that method dereferences it.
    /// </summary>
    internal void Load(
        DesktopPreferences preferences,
        bool dark,
        ClipboardOptions clipboard,
        IdleLockOptions idleLock,
        bool browserEnabled,
        IReadOnlyList<StartupViewChoice> startupViews,
        Func<Options, bool> saveOptions)
    {
        this.preferences = preferences;
        this.saveOptions = saveOptions;
        var backups = preferences.GetBackupOptions();
        BackupCount.Maximum = 100;
        BackupCount.Value = backups.Count;
        SetBackupDirectory(backups.Directory);
        DarkTheme.IsChecked = dark;
        StartupView.ItemsSource = startupViews;
        var startupView = preferences.GetStartupView();
        // Falls back to the "all" view when the stored key is unknown. First throws if
        // startupViews lacks "all".
        StartupView.SelectedItem = startupViews.FirstOrDefault(view => view.Key == startupView)
            ?? startupViews.First(view => view.Key == "all");

        // "system" is always the first entry, so linkBrowsers[0] is the fallback when the stored
        // browser is not installed.
        var linkBrowsers = new List<LinkBrowserChoice> { new("system", "Standardbrowser") };
        if (OperatingSystem.IsWindows())
        {
            linkBrowsers.AddRange(WindowsBrowserChoice.Installed()
                .Select(browser => new LinkBrowserChoice(browser.Id, browser.Name)));
        }
        var selectedBrowser = preferences.GetLinkBrowser();
        LinkBrowser.ItemsSource = linkBrowsers;
        LinkBrowser.SelectedItem = linkBrowsers.FirstOrDefault(browser => browser.Id == selectedBrowser)
            ?? linkBrowsers[0];

        ClipboardTimed.IsChecked = clipboard.Timed;
        ClipboardMinutes.IsEnabled = clipboard.Timed;
        ClipboardMinutes.Value = clipboard.Minutes;
        ClipboardOnExit.IsChecked = clipboard.OnExit;
        IdleLockEnabled.IsChecked = idleLock.Enabled;
        IdleLockMinutes.IsEnabled = idleLock.Enabled;
        IdleLockMinutes.Value = idleLock.Minutes;
        SettingsDirectory.Text = preferences.SettingsDirectory;
        TemplatesDirectory.Text = preferences.TemplatesDirectory;
        if (OperatingSystem.IsWindows())
        {
            WindowsStartSettings.IsVisible = true;
            // The checkbox is enabled only when startup registration is available. A failure
            // reading its state disables it, which makes CurrentOptions report null.
            StartWithWindows.IsEnabled = WindowsStartup.IsAvailable;
            NotificationArea.IsChecked = preferences.UseNotificationArea();
            // HideOnClose is only shown checked when the notification area is also on, matching
            // the rule kept by the constructor handlers.
            HideOnClose.IsChecked = preferences.UseNotificationArea() && preferences.HideOnClose();
            if (StartWithWindows.IsEnabled)
            {
                try
                {
                    StartWithWindows.IsChecked = WindowsStartup.IsEnabled();
                }
                catch (Exception error) when (
                    error is IOException or UnauthorizedAccessException or SecurityException)
                {
                    StartWithWindows.IsEnabled = false;
                }
            }
            ExplorerSettings.IsVisible = true;
            BrowserSettings.IsVisible = true;
            BrowserEnabled.IsChecked = browserEnabled;
            SetupBrowser.ItemsSource = WindowsBrowserChoice.All;
            SetupBrowser.SelectedIndex = 0;
            // Picking another browser resets the status to the instruction text and hides the path
            // from a previous setup.
            SetupBrowser.SelectionChanged += (_, _) =>
            {
                BrowserSetupStatus.Classes.Set("error", false);
                BrowserSetupStatus.Text = "Samabhash richtet die Verbindung ein und kopiert den Ordnerpfad.";
                BrowserExtensionPath.IsVisible = false;
            };
            try
            {
                if (WindowsFileAssociation.IsRegistered())
                    ExplorerStatus.Text = "Für diesen Programmordner registriert.";
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException or SecurityException)
            {
                ExplorerStatus.Text = "Die Registrierung konnte nicht geprüft werden.";
            }
        }
    }

    /// <summary>
    /// Null selects the default directory. The reset button is enabled only while a custom folder
    /// is set, and this needs preferences from Load.
    /// </summary>
    private void SetBackupDirectory(string? path)
    {
        SaveStatus.Text = "";
        customBackupDirectory = path;
        BackupDirectory.Text = path ?? preferences!.DefaultBackupDirectory;
        ResetBackupDirectory.IsEnabled = path != null;
    }

    private async void ChooseBackupDirectoryClicked(object? sender, RoutedEventArgs e)
    {
        if (preferences == null)
            return;
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Ordner für Tresorsicherungen auswählen",
                AllowMultiple = false
            });
            if (folders.Count == 0)
                return;
            // Only fully qualified local paths are accepted. Anything else is thrown as
            // IOException to reach the same error message as real picker failures.
            var local = folders[0].TryGetLocalPath();
            if (local == null || !Path.IsPathFullyQualified(local))
                throw new IOException();
            SetBackupDirectory(Path.GetFullPath(local));
            BackupDirectoryStatus.Classes.Set("error", false);
            BackupDirectoryStatus.Text = "Vorhandene Sicherungen bleiben am bisherigen Ort.";
        }
        catch (Exception error) when (error is IOException or ArgumentException
            or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            BackupDirectoryStatus.Classes.Set("error", true);
            BackupDirectoryStatus.Text =
                "Der Ordner konnte nicht ausgewählt werden. Wähle einen im Dateisystem verfügbaren Ordner.";
        }
    }

    private void ResetBackupDirectoryClicked(object? sender, RoutedEventArgs e)
    {
        SetBackupDirectory(null);
        BackupDirectoryStatus.Classes.Set("error", false);
        BackupDirectoryStatus.Text = "Vorhandene Sicherungen bleiben am bisherigen Ort.";
    }

    /// <summary>
    /// Registers the extension for the current user and gets its folder path. Opening the browser
    /// and copying the path may each fail without aborting. Example: opened but not copied gives
    /// (true, false), which asks the user to copy the highlighted path.
    /// </summary>
    private async void RegisterBrowserClicked(object? sender, RoutedEventArgs e)
    {
        if (SetupBrowser.SelectedItem is not WindowsBrowserChoice browser)
        {
            BrowserSetupStatus.Classes.Set("error", true);
            BrowserSetupStatus.Text = "Wähle zuerst einen Browser.";
            return;
        }

        try
        {
            var path = WindowsBrowserExtension.RegisterForCurrentUser();
            var opened = TryOpenBrowser(browser, path);
            var copied = await TryCopyExtensionPathAsync(path);

            BrowserExtensionPath.Text = path;
            BrowserExtensionPath.IsVisible = true;
            BrowserSetupStatus.Classes.Set("error", false);
            BrowserSetupStatus.Text = (opened, copied) switch
            {
                (true, true) =>
                    $"{browser.Name} ist eingerichtet. Der Erweiterungsordner wurde kopiert; lade ihn dort als entpackte Erweiterung.",
                (true, false) =>
                    $"{browser.Name} ist eingerichtet. Kopiere den markierten Pfad in die Erweiterungsseite und lade ihn entpackt.",
                (false, true) =>
                    $"Der Erweiterungsordner wurde kopiert. Öffne {browser.Name} manuell und wähle ihn unter „Entpackte Erweiterung laden“.",
                _ =>
                    $"{browser.Name} ist eingerichtet. Kopiere den markierten Pfad und wähle ihn unter „Entpackte Erweiterung laden“.",
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            BrowserSetupStatus.Classes.Set("error", true);
            BrowserSetupStatus.Text = "Die Browser-Einrichtung konnte nicht abgeschlossen werden.";
        }
    }

    /// <summary>
    /// Returns false when the window has no clipboard or setting the text fails, so the caller can
    /// still show the path in the text box.
    /// </summary>
    private async Task<bool> TryCopyExtensionPathAsync(string path)
    {
        var clipboard = Clipboard;
        if (clipboard == null)
            return false;
        try
        {
            await clipboard.SetTextAsync(path);
            return true;
        }
        catch (Exception error) when (
            error is System.Runtime.InteropServices.ExternalException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Launch errors are reduced to false, so RegisterBrowserClicked falls back to telling the user
    /// to open the browser manually.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool TryOpenBrowser(WindowsBrowserChoice browser, string page)
    {
        try
        {
            return browser.OpenExtensionsPage(page);
        }
        catch (Exception error) when (
            error is System.ComponentModel.Win32Exception or InvalidOperationException
            or IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Registers the vault file types for Explorer and reports the result in ExplorerStatus. It
    /// does nothing off Windows.
    /// </summary>
    private void RegisterFilesClicked(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            WindowsFileAssociation.Register();
            ExplorerStatus.Classes.Set("error", false);
            ExplorerStatus.Text =
                "Registriert. Wähle im Explorer „Mit Samabhash öffnen“, gegebenenfalls unter „Weitere Optionen anzeigen“.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SecurityException or InvalidOperationException)
        {
            ExplorerStatus.Classes.Set("error", true);
            ExplorerStatus.Text = "Die Dateitypen konnten nicht registriert werden.";
        }
    }

    /// <summary>
    /// The auto-open save runs first. If it fails, nothing else is saved and its error stays
    /// visible.
    /// </summary>
    private async void SaveClicked(object? sender, RoutedEventArgs e)
    {
        if (savingAutoOpen || saveOptions == null)
            return;
        SaveStatus.Text = "";
        if (!await SaveAutoOpenSettingsAsync())
            return;
        // After a successful auto-open save, the password is wiped and hidden again.
        AutoOpenPassword.Text = "";
        AutoOpenPasswordEye.IsChecked = false;
        var saved = saveOptions(CurrentOptions());
        SaveStatus.Classes.Set("error", !saved);
        SaveStatus.Text = saved
            ? "Einstellungen gespeichert."
            : "Ein Teil der Einstellungen konnte nicht gespeichert werden.";
    }

    private void ClearSaveStatus(object? sender, RoutedEventArgs e) => SaveStatus.Text = "";

    /// <summary>
    /// Empty number fields fall back to the defaults. Idle minutes are clamped to the allowed
    /// range, and the backup count is rounded, so 2.5 becomes 2 under Math.Round's to-even rule.
    /// StartWithWindows is null when its checkbox is disabled or the Windows section is hidden.
    /// </summary>
    private Options CurrentOptions() => new(
        DarkTheme.IsChecked == true,
        new ClipboardOptions(
            ClipboardTimed.IsChecked == true,
            ClipboardOptions.WholeMinutes(ClipboardMinutes.Value ?? ClipboardOptions.DefaultMinutes),
            ClipboardOnExit.IsChecked == true),
        new IdleLockOptions(
            IdleLockEnabled.IsChecked == true,
            (int)Math.Clamp(IdleLockMinutes.Value ?? IdleLockOptions.DefaultMinutes, IdleLockOptions.MinMinutes, IdleLockOptions.MaxMinutes)),
        BrowserEnabled.IsChecked == true,
        StartWithWindows.IsEnabled && WindowsStartSettings.IsVisible
            ? StartWithWindows.IsChecked
            : null,
        NotificationArea.IsChecked == true,
        HideOnClose.IsChecked == true,
        (StartupView.SelectedItem as StartupViewChoice)?.Key ?? "all",
        (LinkBrowser.SelectedItem as LinkBrowserChoice)?.Id ?? "system",
        new DesktopPreferences.BackupOptions(
            (int)Math.Round(BackupCount.Value ?? DesktopPreferences.DefaultBackupCount),
            customBackupDirectory));

    private void CloseClicked(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Snapshot of every setting passed to the saveOptions callback. StartWithWindows is null when
    /// no value could be read.
    /// </summary>
    internal sealed record Options(
        bool Dark,
        ClipboardOptions Clipboard,
        IdleLockOptions IdleLock,
        bool BrowserEnabled,
        bool? StartWithWindows,
        bool NotificationArea,
        bool HideOnClose,
        string StartupView,
        string LinkBrowser,
        DesktopPreferences.BackupOptions Backups);

    /// <summary>
    /// ToString returns the label, which is the text the combo box shows for each item.
    /// </summary>
    internal sealed record StartupViewChoice(string Key, string Label)
    {
        public override string ToString() => Label;
    }
    private sealed record LinkBrowserChoice(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}
