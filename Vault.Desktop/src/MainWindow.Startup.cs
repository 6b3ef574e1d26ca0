/*
 * Runs the main window's startup and manages attachments on the entry being edited, including
 * unencrypted export and automatic opening of the last vault. The constructor reads preferences
 * and wires the controls. On the first Opened event it runs the startup update check, and only if
 * that returns true does it try auto-open and then restore the Proton Drive connection. Attachment
 * edits live in the immutable entryAttachments draft array. RefreshEntryAttachments pushes that
 * array into the list, chooses a selection, updates the action buttons and flags the draft as
 * changed. Every export needs an unlocked cipher and no open dialog, and runs inside RunAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one menu item per EntryFieldTypes choice, and clicking it adds a field with that
    /// choice's label and kind. Each call creates new items, so the constructor's flyout gets its
    /// own set.
    /// </summary>
    private Avalonia.Controls.MenuItem[] NewFieldActions() =>
        EntryFieldTypes.Select(choice =>
        {
            var item = new Avalonia.Controls.MenuItem { Header = choice.Label };
            item.Click += async (_, _) => await AddVaultFieldAsync(choice.Label, choice.Kind);
            return item;
        }).ToArray();

    /// <summary>
    /// Only acts while editing a writable vault whose selection may change. A field added in this
    /// draft is simply dropped from draftAdditionalFields. For a field that already existed, its Id
    /// is recorded in draftRemovedFieldIds instead. In both cases the editor control removes it
    /// from view.
    /// </summary>
    private void RemoveField(Vault.Core.EntryField field)
    {
        if (!CanChangeEntrySelection || !editing || !Writable) return;
        if (draftAdditionalFields.Contains(field))
            draftAdditionalFields = draftAdditionalFields.Remove(field);
        else
            draftRemovedFieldIds = draftRemovedFieldIds.Add(field.Id);
        EntryFields.RemoveField(field);
    }

    private void PopulateEntryAttachments(Entry? entry)
    {
        // A null entry gives an empty list. Otherwise each id in AttachedFiles is looked up in
        // data.Attachments. AsImmutableArray wraps the new array without copying it.
        entryAttachments = entry is null
            ? ImmutableArray<EntryFileAttachment>.Empty
            : ImmutableCollectionsMarshal.AsImmutableArray(entry.AttachedFiles
                .Select(id => new EntryFileAttachment(id, data.Attachments[id]))
                .ToArray());
        // Refreshing also calls EntryDraftChanged, so loading an entry's attachments goes through
        // the same draft-change path as an edit.
        RefreshEntryAttachments();
    }

    private void RefreshEntryAttachments(Guid? selected = null)
    {
        EntryAttachments.ItemsSource = entryAttachments;
        EntryAttachments.IsVisible = !entryAttachments.IsEmpty;
        NoEntryAttachments.IsVisible = entryAttachments.IsEmpty;
        // Selects the item whose Id matches selected, otherwise the first item, otherwise null
        // when empty. After an import the new attachment's Id is passed so it becomes selected,
        // and after a removal null falls back to the first remaining item.
        EntryAttachments.SelectedItem = entryAttachments.FirstOrDefault(item => item.Id == selected) ?? entryAttachments.FirstOrDefault();
        UpdateEntryAttachmentActions();
        EntryDraftChanged();
    }

    private void UpdateEntryAttachmentActions()
    {
        var selected = EntryAttachments.SelectedItem as EntryFileAttachment;
        var editable = editing;
        // Import, remove and the size-limit label appear only while editing.
        RemoveEntryAttachment.IsVisible = EntryAttachmentLimit.IsVisible = ImportEntryAttachment.IsVisible = editable;
        // PDF preview is offered only on Windows and only when the selected attachment is a PDF.
        ShowEntryPdf.IsVisible = OperatingSystem.IsWindows() && selected?.File.IsPdf == true;
        ExportEntryAttachment.IsVisible = !entryAttachments.IsEmpty;
        // Export is visible whenever any attachment exists, but remove and export are enabled only
        // with a selection.
        RemoveEntryAttachment.IsEnabled = ExportEntryAttachment.IsEnabled = selected is not null;
        UpdateBatchExportActions();
    }

    private void UpdateBatchExportActions()
    {
        // The batch export buttons appear when either the image list or the attachment list has at
        // least one item.
        var available = !entryImages.IsEmpty || !entryAttachments.IsEmpty;
        ExportAllFromImages.IsVisible = ExportAllFromAttachments.IsVisible = available;
    }

    private void EntryAttachmentSelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateEntryAttachmentActions();

    private async void ImportEntryAttachmentClicked(object? sender, RoutedEventArgs e)
    {
        // Ignored unless editing a writable vault with no dialog open. A cancelled picker returns
        // null and nothing is added.
        if (!editing || !Writable || dialog is not null) return;
        await RunAsync(async () =>
        {
            var result = await PickAsync(AllFiles, "Anhang importieren");
            if (result is not null) await AddAttachmentToDraftAsync(result);
        });
    }

    private async Task AddAttachmentToDraftAsync(string path)
    {
        // Only the file name, not the full path, becomes the attachment name. An invalid name
        // throws InvalidDataException, which RunAsync receives.
        var bytes = await ReadAttachmentAsync(path);
        var file = new VaultFile(Path.GetFileName(path), bytes);
        if (!file.IsValid()) throw new InvalidDataException("Der Dateiname des Anhangs ist ungültig.");
        // The attachment gets a fresh Guid and exists only in the draft until the entry is saved,
        // as the status text tells the user.
        var attachment = new EntryFileAttachment(Guid.NewGuid(), file);
        entryAttachments = entryAttachments.Add(attachment);
        RefreshEntryAttachments(attachment.Id);
        Status("Anhang zum Entwurf hinzugefügt. Speichere den Eintrag, um ihn verschlüsselt abzulegen.");
    }

    /// <summary>
    /// A size for messages, in MiB or KiB where it reaches them.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / (1024d * 1024):0.#} MiB" : bytes >= 1024 ? $"{bytes / 1024d:0.#} KiB" : $"{bytes} Bytes";

    private async Task<byte[]> ReadAttachmentBytesAsync(string path)
    {
        // The length on disk is checked before the file is opened, so an oversized file is
        // rejected with a message showing the limit via FormatBytes.
        if (new FileInfo(path).Length > VaultFile.MaxBytes)
            throw new IOException($"Diese Datei darf höchstens {FormatBytes(VaultFile.MaxBytes)} groß sein.");
        await using var stream = File.OpenRead(path);
        // MaxBytes is passed again as the read's bound, so the bytes actually read are limited as
        // well, not only the size seen by the first check.
        return await BoundedStream.ReadAsync(stream, VaultFile.MaxBytes, CancellationToken.None);
    }

    private void RemoveEntryAttachmentClicked(object? sender, RoutedEventArgs e)
    {
        // Removal only changes the draft array. RefreshEntryAttachments with no id then selects
        // the first remaining item.
        if (!editing) return;
        if (EntryAttachments.SelectedItem is not EntryFileAttachment attachment) return;
        entryAttachments = entryAttachments.Remove(attachment);
        RefreshEntryAttachments();
    }

    private void ShowEntryPdfClicked(object? sender, RoutedEventArgs e) => PreviewSelectedPdfAttachment();

    private async void ExportEntryImageClicked(object? sender, RoutedEventArgs e)
    {
        // Export requires an unlocked vault (cipher set), no open dialog and a selected image.
        if (cipher is null || dialog is not null || EntryImages.SelectedItem is not EntryImageAttachment attachment) return;
        await RunAsync(async () =>
        {
            // The default extension is the name's extension without its dot; for example,
            // "scan.png" gives "png".
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Anhang unverschlüsselt speichern",
                DefaultExtension = Path.GetExtension(attachment.Image.Name).TrimStart('.'),
                SuggestedFileName = attachment.Image.Name
            });
            // A cancelled picker, or a location without a local file-system path, ends the export
            // silently.
            if (file?.TryGetLocalPath() is not { } path) return;
            // WriteAsync returns the path it actually wrote, and the status shows that file name
            // rather than the one picked.
            var final = await AttachmentExport.WriteAsync(path, attachment.Image);
            Status($"„{Path.GetFileName(final)}“ unverschlüsselt gespeichert.");
        });
    }

    private async void ExportEntryAttachmentClicked(object? sender, RoutedEventArgs e)
    {
        // Same flow as the image export, but for the selected file attachment.
        if (cipher is null || dialog is not null || EntryAttachments.SelectedItem is not EntryFileAttachment attachment) return;
        await RunAsync(async () =>
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Anhang unverschlüsselt speichern",
                DefaultExtension = Path.GetExtension(attachment.File.Name).TrimStart('.'),
                SuggestedFileName = attachment.File.Name
            });
            if (file?.TryGetLocalPath() is not { } path) return;
            var final = await AttachmentExport.WriteAsync(path, attachment.File);
            Status($"„{Path.GetFileName(final)}“ unverschlüsselt gespeichert.");
        });
    }

    private async void ExportAllAttachmentsClicked(object? sender, RoutedEventArgs e)
    {
        var files = new List<VaultFile>();
        // Images are exported before file attachments, in list order.
        files.AddRange(entryImages.Select(item => item.Image));
        files.AddRange(entryAttachments.Select(item => item.File));
        await ExportAttachmentsAsync(files);
    }

    private async Task ExportAttachmentsAsync(IReadOnlyList<VaultFile> files)
    {
        // Does nothing when the vault is locked, a dialog is open or the list is empty.
        if (cipher is null || dialog is not null || files.Count == 0) return;
        await RunAsync(async () =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Zielordner für unverschlüsselte Kopien wählen"
            });
            // Only the first picked folder is used. The using releases its handle, and a cancelled
            // picker leaves null, which ends the export.
            using var folder = folders.FirstOrDefault();
            if (folder is null) return;
            // A folder without a local path cannot be written to, so it is reported as an
            // IOException.
            var directory = folder.TryGetLocalPath() ?? throw new IOException("Wähle einen Ordner mit Dateisystempfad.");
            var written = 0;
            string? last = null;
            try
            {
                // written counts successful writes, and last keeps the final path for the status
                // message.
                foreach (var file in files) { last = await AttachmentExport.WriteAsync(directory, file); written++; }
            }
            catch (Exception failure) when (written > 0 && failure is IOException or UnauthorizedAccessException)
            {
                // A failure after at least one write is rewrapped to report progress, for example
                // "2 von 5 Dateien exportiert." followed by the original message. A failure on the
                // first file propagates unchanged.
                throw new IOException($"{written} von {files.Count} Dateien exportiert. {failure.Message}", failure);
            }
            // A single file is named in the status, while several are reported by count.
            Status(files.Count == 1 ? $"„{Path.GetFileName(last)}“ unverschlüsselt exportiert." : $"{files.Count} Dateien unverschlüsselt exportiert.");
        });
    }

    private async Task TryAutoOpenVaultAsync()
    {
        // Skips when a file was requested at startup, work is in progress, the window is closing
        // or hidden, a dialog is open, or a vault is already unlocked.
        if (startupFileRequested || busy || closePending || closing || dialog != null
            || !IsVisible || cipher != null) return;
        var automatic = preferences.GetAutoOpenVault();
        // Without a stored auto-open vault, the user is just prompted to pick or create one.
        if (automatic is null)
        {
            Status("Wähle einen Tresor aus oder lege einen neuen an.");
            return;
        }
        // The first lookup is made with false. After the user confirms the retry,
        // it is retried with true. If access still fails, the status reports that the stored
        // password was removed.
        var access = await preferences.GetAutoOpenAccessAsync(false);
        if (!access.Accessible)
        {
            Status("Das Masterpasswort für den letzten Tresor kann nicht geöffnet werden.", true);
            if (!await ConfirmAutoOpenRetryAsync())
                return;
            access = await preferences.GetAutoOpenAccessAsync(true);
            if (!access.Accessible)
            {
                Status("Das gespeicherte Masterpasswort für automatisches Öffnen wurde entfernt.", true);
                return;
            }
        }
        // The access form is filled in as if the user had chosen to open a file-stored vault. Both
        // address boxes get the stored address.
        lastVault = automatic;
        OpenMode.IsChecked = true;
        StorageMode.SelectedItem = StorageChoice.File;
        LocalPath.Text = automatic.Address;
        ServerUrl.Text = automatic.Address;
        // The key path comes from the stored access data and is selected like a picked file.
        if (access.KeyPath is { } key) SelectKeyFile(key);
        // Hello enrolment is switched off for the automatic unlock.
        EnableHelloForVault.IsChecked = false;
        UpdateAccessForm();
        RefreshKeyFileSuggestion();
        // The password is set after UpdateAccessForm and the key suggestion refresh, immediately
        // before the unlock.
        MasterPassword.Text = access.MasterPassword;
        await UnlockAsync(autoOpen: automatic);
        // A launch file held back during startup is applied only after the unlock attempt has
        // finished.
        ApplyPendingLaunchFile();
    }

    /// <summary>
    /// Asks before the saved master password is read again; a second failure removes it.
    /// </summary>
    private async Task<bool> ConfirmAutoOpenRetryAsync() => await AskAsync("Automatisches Öffnen",
        "Das gespeicherte Masterpasswort konnte nicht gelesen werden. Erneut versuchen? Schlägt es wieder fehl, wird es entfernt.",
        "Erneut versuchen") is not null;

    /// <summary>
    /// Returns a status message for the caller to show, or null when nothing applies. It only acts
    /// for a file store whose path matches the stored auto-open vault.
    /// </summary>
    private string? ForgetAutoOpenAfterCredentialChange(IVaultStore target)
    {
        if (target is not FileVaultStore file) return null;
        var automatic = preferences.GetAutoOpenVault();
        if (automatic is null || !SamePath(automatic.Path, file.Name)) return null;
        try
        {
            preferences.ForgetAutoOpenVault();
            return "Das gespeicherte Masterpasswort für automatisches Öffnen wurde entfernt.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // If deleting the stored password fails with an I/O or access error, the message tells
            // the user to remove it by hand in the settings.
            return "Lösche das bisherige gespeicherte Masterpasswort unter Einstellungen → Automatische Anmeldung.";
        }
    }

    /// <summary>
    /// Uses the local preferences; the internal overload lets another preferences instance be
    /// supplied.
    /// </summary>
    public MainWindow() : this(DesktopPreferences.Local)
    {
    }

    internal MainWindow(DesktopPreferences preferences)
    {
        this.preferences = preferences;
        // A startup update check is pending only on Windows and only when the preference enables
        // it.
        startupUpdatePending = OperatingSystem.IsWindows() && preferences.CheckForUpdatesAtStartup();
        clipboardOptions = preferences.GetClipboardOptions();
        idleLockOptions = preferences.GetIdleLockOptions();
        browserEnabled = preferences.BrowserEnabled();
        cloudSettings = preferences.GetCloudSettings();
        templateLibrary = new TemplateLibrary(preferences.TemplatesDirectory);
        InitializeComponent();
        // Passing true for handled events lets taps on the category list reach CategoryTapped even
        // after the list has handled them.
        CategoryList.AddHandler(InputElement.TappedEvent, CategoryTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        RestoreWindowLayout();
        RestoreCloudLogins();
        // The Nextcloud address comes from an active session, else the saved server, else a server
        // derived from the cloud settings' vault address.
        NextcloudServer.Text = nextcloudSession?.Server.AbsoluteUri
            ?? preferences.GetNextcloudServer()
            ?? NextcloudSession.ServerForVault(cloudSettings.Nextcloud.Address)?.AbsoluteUri;
        ThemeSwitch.IsChecked = !preferences.IsLightTheme();
        StorageMode.ItemsSource = StorageChoice.All;
        StorageMode.ItemTemplate = StorageChoiceTemplate;
        EntryList.ItemTemplate = EntryItemTemplate;
        EntryImages.ItemTemplate = ImageAttachmentTemplate;
        EntryAttachments.ItemTemplate = FileAttachmentTemplate;
        StorageMode.SelectedItem = StorageChoice.File;
        PasswordEye.Connect(MasterPassword, MasterPasswordEye, "Masterpasswort");
        PasswordEye.Connect(ConfirmPassword, ConfirmPasswordEye, "Wiederholtes Masterpasswort");
        PasswordEye.Connect(ServerPassword, ServerPasswordEye, "WebDAV-Passwort");
        VirtualKeyboard.Connect(MasterPassword, MasterKeyboard, "Masterpasswort");
        VirtualKeyboard.Connect(ConfirmPassword, ConfirmKeyboard, "Masterpasswort wiederholen");
        VirtualKeyboard.Connect(ServerPassword, ServerKeyboard, "WebDAV-Passwort");
        VirtualKeyboard.SetButtonIcon(HeaderKeyboard);
        AddHandler(InputElement.GotFocusEvent, RememberKeyboardTarget, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        ServerUrl.PropertyChanged += ClearWebDavPasswordOnProfileChange;
        ServerUser.PropertyChanged += ClearWebDavPasswordOnProfileChange;
        LocalPath.TextChanged += HelloLocationChanged;
        LocalPath.PropertyChanged += LocalVaultPathChanged;
        ServerUrl.TextChanged += HelloLocationChanged;
        PasswordMinimumLabel.Text = "Mindestens 8 Zeichen";
        EntryFields.Preferences = preferences;
        EntryFields.CopyRequested += value => { CopyTextAsync(value); };
        EntryFields.WebLinkRequested += OpenWebLink;
        EntryFields.RemoveRequested += RemoveField;
        WebLinkActions.Connect(EntryNotes, OpenNoteLinks, "Weblink aus der Notiz öffnen", OpenWebLink, false);
        EntryFields.OpenGeneratorHelpAsync = () => ShowHelpAsync(HelpTopic.PasswordGenerator);
        EntryFields.ValuesChanged += EntryDraftChanged;
        AddFieldButton.Flyout = new MenuFlyout { ItemsSource = NewFieldActions() };
        NewEntryMenu.ItemsSource = NewEntryActions();
        AddEntry.Flyout = new MenuFlyout { ItemsSource = NewEntryActions() };
        NewFavorite.Flyout = new MenuFlyout { ItemsSource = NewEntryActions() };
        EntryTitle.TextChanged += (_, _) => EntryDraftChanged();
        EntryNotes.TextChanged += (_, _) => EntryDraftChanged();
        EntryCategory.SelectionChanged += (_, _) => EntryDraftChanged();
        EntryFavoriteInput.IsCheckedChanged += (_, _) => EntryDraftChanged();
        AddHandler(TextBox.CopyingToClipboardEvent, CopyFromTextBox, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Handlers that check ready, such as ThemeChanged and StorageChanged, ignore the setup
        // assignments made above. From this point on, changes such as the one made by
        // RestoreLastVault are handled normally.
        ready = true;
        RestoreLastVault();
        UpdateAccessForm();
        UpdateMenuState();
        // Menu, access page and header keyboard stay disabled while the startup update check is
        // pending.
        MainMenu.IsEnabled = AccessPage.IsEnabled = HeaderKeyboard.IsEnabled = !startupUpdatePending;
        Status(preferences.InitializationWarning ?? "Wähle einen Tresor aus oder lege einen neuen an.", preferences.InitializationWarning is not null);
        // Tunnel handlers that also see handled events mark the window active on any pointer
        // press, wheel or key, even when a child control consumes the event.
        AddHandler(InputElement.PointerPressedEvent, (_, _) => MarkActive(), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => MarkActive(), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyDownEvent, (_, _) => MarkActive(), RoutingStrategies.Tunnel, true);
        AddHelpShortcut(this, ShowContextHelp);
        Closing += VerifyClosing;
        Opened += async (_, _) =>
        {
            // Opened can be raised more than once, and windowOpened makes the update check and
            // auto-open run only the first time.
            if (windowOpened) return;
            windowOpened = true;
            // Auto-open and the Proton Drive restore run only when the update check returns true,
            // in that order.
            if (await CheckForUpdatesAtStartupAsync())
            {
                await TryAutoOpenVaultAsync();
                await RestoreProtonDriveConnectionAsync();
            }
        };
        Closed += (_, _) =>
        {
            // On close the timer and browser listener are stopped and an unlocked cipher is
            // disposed.
            timer.Stop();
            StopBrowserListener();
            cipher?.Dispose();
        };
        timer.Tick += Tick;
        timer.Start();
    }

    private bool Creating => CreateMode.IsChecked == true;

    /// <summary>
    /// Falls back to file storage when nothing is selected.
    /// </summary>
    private StorageChoice CurrentStorage => StorageMode.SelectedItem as StorageChoice ?? StorageChoice.File;

    private bool UsingServer => CurrentStorage.UsesWebDav;

    /// <summary>
    /// Changes are allowed only while a revision is held. RemoveField and the import handler both
    /// check this.
    /// </summary>
    private bool Writable => revision is not null;

    private CategoryOption CurrentCategory => CategoryList.SelectedItem as CategoryOption ?? AllCategories;

    private Entry? CurrentEntry => EntryList.SelectedItem as Entry;

    private void ThemeChanged(object? sender, RoutedEventArgs e)
    {
        // The theme is applied at once. If saving it fails, the new theme stays active and a
        // warning is shown.
        if (!ready || Application.Current is not App app) return;
        var dark = ThemeSwitch.IsChecked == true;
        app.SetTheme(dark);
        if (!preferences.SetTheme(dark))
            Status("Das Design konnte im portablen Einstellungsordner nicht gespeichert werden.", true);
    }

    private void OpenMenuClicked(object? sender, RoutedEventArgs e) => ChooseAccessMode(false);

    private void CreateMenuClicked(object? sender, RoutedEventArgs e) => ChooseAccessMode(true);

    private void QuitClicked(object? sender, RoutedEventArgs e) => QuitApplication();

    private void ChooseAccessMode(bool create)
    {
        // Ignored while busy or while a vault is unlocked.
        if (busy || cipher is not null) return;
        (create ? CreateMode : OpenMode).IsChecked = true;
        if (UsingDirectCloud)
        {
            // For direct cloud storage the password box is focused once connected, otherwise the
            // connect button. Other storage focuses the server URL or local path.
            Control target = CloudConnected ? MasterPassword : ConnectCloud;
            target.Focus();
            return;
        }
        (UsingServer ? ServerUrl : LocalPath).Focus();
    }

    private void ModeChanged(object? sender, RoutedEventArgs e)
    {
        // Switching between open and create clears the password, the Hello option and any chosen
        // or created key file, so nothing carries over between modes.
        if (!ready || !AccessPage.IsVisible) return;
        ResetMasterPassword();
        EnableHelloForVault.IsChecked = false;
        createdKeyFilePath = null;
        KeyPathInput.Text = "";
        UpdateAccessForm();
        RefreshKeyFileSuggestion();
        Status(Creating ? "Wähle einen Speicherort für den neuen Tresor." : "Wähle den Tresor aus, den du öffnen möchtest.");
    }

    private void StorageChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        CloudRememberLogin.IsChecked = false;
        EnableHelloForVault.IsChecked = false;
        ResetKeyFileSuggestion();
        // All address and WebDAV credential fields are cleared before FillLastVaultAddress refills
        // what suits the new storage.
        LocalPath.Text = ServerUrl.Text = ServerUser.Text = ServerPassword.Text = "";
        ServerPasswordEye.IsChecked = false;
        FillLastVaultAddress();
        UpdateAccessForm();
        // The Proton Drive restore is started without awaiting it, and only once the window has
        // opened.
        if (windowOpened)
            RestoreProtonDriveConnectionAsync();
    }

    private void UpdateAccessForm()
    {
        FileFields.IsVisible = !UsingServer && !UsingDirectCloud;
        ServerFields.IsVisible = UsingServer;
        ServerUrl.PlaceholderText = CurrentStorage.WebDavExample;
        ToolTip.SetTip(ServerUrl, CurrentStorage.WebDavExample);
        var storage = CurrentStorage;
        // Hints are checked in order: Proton Drive, registered cloud, IONOS HiDrive, any other
        // direct cloud except Nextcloud, then plain WebDAV. When no hint applies, the text is null
        // and the hint is hidden.
        StorageHint.Text = UsingProtonDrive ? "Ein Tresor pro Konto unter Meine Dateien → Samabhash."
            : UsingRegisteredCloud ? "Ein Tresor pro Konto im Ordner Samabhash."
            : storage == StorageChoice.IonosHiDrive ? "Aktiviere WebDAV in IONOS HiDrive und gib die vollständige HTTPS-Adresse deiner Tresordatei ein."
            : UsingDirectCloud && !UsingNextcloud ? "Ein Tresor pro Konto im Samabhash-App-Ordner."
            : storage is { UsesWebDav: true } ? "Gib die vollständige HTTPS-Adresse der Tresordatei ein."
            : null;
        StorageHint.IsVisible = StorageHint.Text is not null;
        UpdateMasterPasswordControls();
        UpdateCloudControls();
        AccessButton.Content = Creating ? "Tresor erstellen" : "Tresor öffnen";
        KeyButton.Content = Creating ? "Schlüsseldatei erzeugen…" : "Datei auswählen…";
        KeyPathInput.IsVisible = !Creating;
        KeyLabel.IsVisible = Creating;
        // In create mode the clear button depends on a generated key file. In open mode it depends
        // on non-blank text in the key path box.
        ClearKeyButton.IsVisible = Creating ? createdKeyFilePath is not null : !string.IsNullOrWhiteSpace(KeyPathInput.Text);
        KeyLabel.Text = createdKeyFilePath is null
            ? "Optional. Bewahre die Datei getrennt auf. Ihr Pfad wird lesbar im Tresor gespeichert."
            : Path.GetFileName(createdKeyFilePath) + " · Der Pfad wird lesbar im Tresor gespeichert.";
        ToolTip.SetTip(KeyLabel, Creating ? createdKeyFilePath : null);
    }

    private void RestoreLastVault()
    {
        lastVault = preferences.GetLastVault();
        if (lastVault is null) return;
        // Selects the storage type matching the saved vault.
        StorageMode.SelectedItem = StorageChoice.ForSaved(lastVault);
        // For Nextcloud without an active session, the server is derived from the saved address,
        // and the current text is kept if that derivation returns null.
        if (UsingNextcloud && nextcloudSession is null)
            NextcloudServer.Text = NextcloudSession.ServerForVault(lastVault.Address)?.AbsoluteUri ?? NextcloudServer.Text;
        FillLastVaultAddress();
    }
}
