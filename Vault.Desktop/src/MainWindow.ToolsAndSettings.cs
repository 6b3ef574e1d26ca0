/*
 * Runs the main window's vault tools and settings: the trash and entry-history dialogs, backups
 * and backup copies, window layout, files handed over at launch, WebDAV profile prefill, general
 * settings and the template editor. Vault-changing tools are gated by CanOpenVaultTool, wrap their
 * work in RunAsync, and save through SaveAsync followed by RefreshLists. The window state they
 * share includes cipher, data, store, busy, dialog and templateEditor. A launch file goes through
 * two steps: QueueLaunchFile records the path, and ApplyPendingLaunchFile takes it over only once
 * no vault is open and nothing else is running. IncludeSnapshotFiles and ResolveRecoveredTemplate
 * merge a snapshot's attachments and templates into the current data without overwriting differing
 * current ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    private void PasswordCheckClicked(object sender, RoutedEventArgs e) => CheckPasswords();

    /// <summary>Top-Level-Tools sind nur bei Ruhe und ohne fremden Hintergrundvorgang geöffnet.</summary>
    private bool CanOpenVaultTool
        => cipher is not null && !busy && !HasUnsavedEntry() && dialog is null;

    /// <summary>
    /// Uses the configured backup directory, or the default one when none is set, and builds a new
    /// backup store with the configured count on every call.
    /// </summary>
    private (string Directory, VaultBackups Store) BackupLocation()
    {
        var options = preferences.GetBackupOptions();
        var directory = options.Directory ?? preferences.DefaultBackupDirectory;
        return (directory, new(directory, options.Count));
    }

    /// <summary>
    /// Is null while the vault is locked or has no store; otherwise it is three newline-separated
    /// lines: the backup identity, the storage id, and a label for the vault.
    /// </summary>
    private string? BackupIdentity
    {
        get
        {
            if (cipher is null || store is not { } source)
            {
                return null;
            }

            string label;
            if (source is not FileVaultStore)
            {
                label = source.Name;
            }
            else
            {
                var relative = Path.GetRelativePath(preferences.RootDirectory, source.Name);
                // A file vault is labelled relative to the root directory only when it lies inside
                // it; a rooted result (for example another drive) or one climbing out with ".."
                // falls back to the full name. For example, root\a.pvault gives "a.pvault".
                label = relative is not null && !Path.IsPathRooted(relative) &&
                    relative is not ".." && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                    ? relative
                    : source.Name;
            }

            // The identity kept in the data takes precedence over the cipher's, so a vault keeps
            // one backup identity across key changes.
            return $"{data.OriginalBackupIdentity ?? cipher.BackupIdentity}\n{CurrentStorage.Id}\n{label}";
        }
    }

    /// <summary>
    /// Returns false when there is no identity or no last encrypted image, or when the write fails
    /// with an I/O or access error; any other exception propagates to the caller.
    /// </summary>
    private async Task<bool> TryBackupAsync()
    {
        if (BackupIdentity is not { } identity || lastEncrypted is null)
        {
            return false;
        }
        try { await BackupLocation().Store.SaveAsync(identity, lastEncrypted); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// A field that is missing counts the same as an empty value, so both directions are checked.
    /// For example, before {a:"x"} and after {a:"x", b:""} is not a change. Lists are compared in
    /// order.
    /// </summary>
    private static bool EntryChangedForHistory(Entry before, Entry after) =>
        before.Title != after.Title ||
        !Nullable.Equals(before.CategoryId, after.CategoryId) ||
        before.Notes != after.Notes ||
        !before.AttachedImages.SequenceEqual(after.AttachedImages) ||
        !before.AttachedFiles.SequenceEqual(after.AttachedFiles) ||
        !before.AdditionalFields.AsSpan().SequenceEqual(after.AdditionalFields.AsSpan()) ||
        !before.RemovedFieldIds.AsSpan().SequenceEqual(after.RemovedFieldIds.AsSpan()) ||
        before.Fields.Any((pair) => pair.Value != after.Fields.GetValueOrDefault(pair.Key, "")) ||
        after.Fields.Any((pair) => pair.Value != before.Fields.GetValueOrDefault(pair.Key, ""));

    /// <summary>
    /// MinHeight never exceeds the requested height: a height of 250 gives MinHeight 250, while 500
    /// gives 310.
    /// </summary>
    private static Window CreateToolWindow(string title, double width, double height, Control content)
        => new()
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = 430,
            MinHeight = Math.Min(310, height),
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Classes = { "glass" },
                Margin = new(14),
                Padding = new(16),
                Child = content
            }
        };

    private static TextBlock ToolDescription(string text) =>
        new() { Text = text, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Writable is checked only after the dialog returns, and a purge needs a confirmation that is
    /// not cancelled (AskAsync returns null on cancel). A restore reattaches the entry to an
    /// existing category, adds it back, and removes it from Deleted. A purge removes it from the
    /// archive. After a purge the current category stays shown; after a restore all categories are
    /// shown with the recovered entry selected.
    /// </summary>
    private async void TrashClicked(object sender, RoutedEventArgs e)
    {
        if (!CanOpenVaultTool)
        {
            return;
        }
        var choice = await ArchiveChoiceAsync(data.Archive.Deleted, null, "Papierkorb", true,
            "Wähle einen Eintrag, den du wiederherstellen möchtest.");
        if (choice is null || !Writable)
        {
            return;
        }
        if (choice.Purge && await AskAsync("Endgültig löschen",
            "Eintrag und Verlauf werden aus diesem Tresor entfernt. Ältere Sicherungen bleiben erhalten.", "Löschen") is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var archived = choice.Entry;
            var recovered = data.WithExistingCategory(archived.Entry);
            var next = choice.Purge
                ? data.WithArchive(data.Archive.Forget(archived))
                : (data with { Entries = data.Entries.Add(recovered) }).WithArchive(data.Archive with
                {
                    Deleted = data.Archive.Deleted.Remove(archived)
                });
            await SaveAsync(next);
            RefreshLists(choice.Purge ? CurrentCategory : AllCategories, choice.Purge ? null : recovered.Id);
        });
    }

    private async void EntryHistoryClicked(object sender, RoutedEventArgs e)
    {
        if (!CanOpenVaultTool || CurrentEntry is not { } entry)
        {
            return;
        }
        // Only history items with the current entry's id are offered. The restore itself, which
        // keeps the current state in history, happens in RestoreArchivedEntryAsync.
        var choice = await ArchiveChoiceAsync([.. data.Archive.History.Where((archived) => archived.Entry.Id == entry.Id)], entry, "Eintragsverlauf", false,
            "Frühere Stände von „" + entry.Title + "“. Beim Wiederherstellen bleibt der aktuelle Stand im Verlauf.");
        if (choice is null || !Writable)
        {
            return;
        }
        await RunAsync(() => RestoreArchivedEntryAsync(entry, choice));
    }

    private void BackupsClicked(object sender, RoutedEventArgs e) => OpenBackups();

    /// <summary>
    /// The suggested file name uses the version's local save time in an invariant format. The
    /// encrypted bytes are written as they are, then queued as the launch file so the copy opens
    /// once the current vault is closed.
    /// </summary>
    private async Task OpenBackupCopyAsync(VaultBackups.Version version, byte[] encrypted)
    {
        var name = version.SavedAt.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        if (await PickAsync(VaultFileType, "Belrenix-Sicherung-" + name + ".pvault", true) is not { } file)
        {
            return;
        }
        await new FileVaultStore(file).WriteAsync(encrypted, null);
        QueueLaunchFile(file);
        Status("Verschlüsselte Tresorkopie gespeichert. Schließe den aktuellen Tresor, um die Kopie zu öffnen.");
    }

    /// <summary>
    /// With no source ids, returns a default array and the active dictionary unchanged, which may
    /// be null. Otherwise every id must exist in snapshotFiles. A snapshot file whose id is already
    /// used by a different current file (different name or bytes) gets a new Guid, so the current
    /// file survives. An identical file keeps its id. Each loop adds exactly one id, which
    /// MoveToImmutable requires.
    /// </summary>
    private static (ImmutableArray<Guid> Ids, ImmutableDictionary<Guid, T> Files) IncludeSnapshotFiles<T>(
        ImmutableArray<Guid> sourceIds, ImmutableDictionary<Guid, T>? activeFiles, ImmutableDictionary<Guid, T> snapshotFiles)
        where T : VaultFile
    {
        if (sourceIds.IsEmpty)
        {
            return (default, activeFiles!);
        }
        var builder = (activeFiles ?? ImmutableDictionary<Guid, T>.Empty).ToBuilder();
        var ids = ImmutableArray.CreateBuilder<Guid>(sourceIds.Length);
        foreach (var sourceId in sourceIds)
        {
            var id = sourceId;
            var file = snapshotFiles[id];
            if (builder.TryGetValue(id, out var active) &&
                (active.Name != file.Name || !active.Bytes.Span.SequenceEqual(file.Bytes.Span)))
            {
                id = Guid.NewGuid();
            }
            builder[id] = file;
            ids.Add(id);
        }
        return (ids.MoveToImmutable(), builder.ToImmutable());
    }

    /// <summary>
    /// Picks the template id for a recovered entry. If the snapshot has no custom template with
    /// that id, the id is kept when the current data has none either; otherwise the entry gets
    /// "restored-entry". If the current template with that id has the same fields, it is reused.
    /// Otherwise the snapshot's template is added under a unique name. It keeps its own id if that
    /// id is free, and gets a new "custom-" id otherwise.
    /// </summary>
    private (string TemplateId, ImmutableArray<EntryTemplate> CustomTemplates) ResolveRecoveredTemplate(
        Entry entry, VaultData snapshot)
    {
        var source = snapshot.CustomTemplates.FirstOrDefault((template) => template.Id == entry.TemplateId);
        var active = data.CustomTemplates.FirstOrDefault((template) => template.Id == entry.TemplateId);
        if (source is null)
        {
            return (active is null ? entry.TemplateId : "restored-entry", data.CustomTemplates);
        }
        if (active is not null && source.Fields.SequenceEqual(active.Fields))
        {
            return (active.Id, data.CustomTemplates);
        }

        var used = data.CustomTemplates.Concat(EntryTemplates.BuiltIn).Select((template) => template.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = source.Name;
        // Names are compared ignoring case against custom and built-in templates. If "Login" and
        // "Login (2)" are taken, the result is "Login (3)". The base is trimmed so that base plus
        // suffix fits within MaxLabelLength.
        for (var suffix = 2; !used.Add(name); suffix++)
        {
            var text = $" ({suffix})";
            name = source.Name[..Math.Min(source.Name.Length, EntryTemplates.MaxLabelLength - text.Length)].TrimEnd() + text;
        }
        var recoveredId = active is null ? source.Id : "custom-" + Guid.NewGuid().ToString("N");
        return (recoveredId, data.CustomTemplates.Add(source with { Id = recoveredId, Name = name }));
    }

    private void OpenVaultEntry(Guid id)
    {
        // The refreshing flag is set only while the search box is cleared. With no filter and all
        // categories shown, the entry's id can be selected.
        refreshing = true;
        SearchEntries.Text = "";
        refreshing = false;
        RecordEntryUse(id);
        RefreshLists(AllCategories, id);
    }

    /// <summary>
    /// The saved size is clamped between the window minimum and the primary screen's working area
    /// in device-independent units. For example, 1920 px at scaling 1.5 gives 1280, so a saved
    /// width of 1600 becomes 1280. After that, handlers keep normalWindowSize and maximizedWindow
    /// current for RememberWindowLayout.
    /// </summary>
    private void RestoreWindowLayout()
    {
        if (preferences.GetWindowLayout() is { } layout)
        {
            var screen = Screens.Primary;
            var width = screen is null ? layout.Width : screen.WorkingArea.Width / screen.Scaling;
            var height = screen is null ? layout.Height : screen.WorkingArea.Height / screen.Scaling;
            Width = Math.Max(MinWidth, Math.Min(layout.Width, width));
            Height = Math.Max(MinHeight, Math.Min(layout.Height, height));
            RestorePaneLayout(layout);
            if (layout.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
        CategoriesColumn.PropertyChanged += PaneColumnChanged;
        EntriesColumn.PropertyChanged += PaneColumnChanged;
        normalWindowSize = new(Width, Height);
        maximizedWindow = WindowState == WindowState.Maximized;
        SizeChanged += (_, e) =>
        {
            // Only normal-state sizes at least the minimum are recorded, so maximizing does not
            // overwrite the restore size.
            if (WindowState == WindowState.Normal && e.NewSize.Width >= MinWidth && e.NewSize.Height >= MinHeight)
            {
                normalWindowSize = e.NewSize;
            }
        };
        PropertyChanged += (_, e) =>
        {
            // Minimizing is ignored, so a window minimized from maximized is still remembered as
            // maximized.
            if (e.Property == WindowStateProperty && WindowState != WindowState.Minimized)
            {
                maximizedWindow = WindowState == WindowState.Maximized;
            }
        };
    }

    /// <summary>
    /// When the category pane is hidden, its last expanded width is saved instead of the collapsed
    /// column's width.
    /// </summary>
    private void RememberWindowLayout() => preferences.RememberWindowLayout(new(normalWindowSize.Width,
        normalWindowSize.Height, maximizedWindow, !CategoryPane.IsVisible, CategoryPane.IsVisible ? PaneWidth(CategoriesColumn) : expandedCategoryWidth,
        PaneWidth(EntriesColumn)));

    internal void QueueLaunchFile(string path)
    {
        // The request flag is set even when the path is the open vault or does not exist.
        startupFileRequested = true;
        if (store is FileVaultStore source && string.Equals(source.Name, path, StringComparison.OrdinalIgnoreCase))
        {
            return; // Der geöffnete Tresor darf nicht erst gesperrt und dann erneut geöffnet werden.
        }
        if (!File.Exists(path))
        {
            Status("Die ausgewählte Datei wurde nicht gefunden.", true);
            return;
        }
        // While a vault is open, the path only waits; ApplyPendingLaunchFile does nothing until
        // cipher is null.
        pendingLaunchFile = path;
        if (cipher is not null)
        {
            Status("Schließe den aktuellen Tresor. Danach wird die gewählte Datei übernommen.");
        }
        ApplyPendingLaunchFile();
    }

    private void ApplyPendingLaunchFile()
    {
        // The file waits while a vault is open, work is running, closing is pending, or a dialog
        // or the template editor is shown. It is cleared before it is applied, so it is taken over
        // only once.
        if (pendingLaunchFile is not { } path || cipher is not null || busy || closePending
            || dialog is not null || templateEditor is not null)
        {
            return;
        }
        pendingLaunchFile = null;
        OpenMode.IsChecked = true;
        if (Path.GetExtension(path).Equals(".pvkey", StringComparison.OrdinalIgnoreCase))
        {
            SelectKeyFile(path);
            Status("Schlüsseldatei ausgewählt. Wähle den passenden Tresor und gib dein Masterpasswort ein.");
            return;
        }

        // The typed master password is kept when the same file is chosen again. Paths are compared
        // ignoring case, as in QueueLaunchFile.
        if (CurrentStorage != StorageChoice.File || !string.Equals(LocalPath.Text, path, StringComparison.OrdinalIgnoreCase))
        {
            ResetMasterPassword();
        }
        StorageMode.SelectedItem = StorageChoice.File;
        LocalPath.Text = path;
        Status("Tresordatei ausgewählt. Gib dein Masterpasswort ein.");
    }

    /// <summary>
    /// HiDrive gets an empty profile. The Nextcloud profile is used only when the last vault was
    /// Nextcloud at the same address and maps to the WebDav choice; every other case uses the
    /// general WebDAV profile.
    /// </summary>
    private DesktopPreferences.WebDavProfile SelectedWebDavProfile => CurrentStorage == StorageChoice.IonosHiDrive
        ? DesktopPreferences.WebDavProfile.Empty
        : lastVault is { } last && last.Provider == StorageChoice.Nextcloud.Id && last.Address == cloudSettings.Nextcloud.Address &&
            StorageChoice.ForSaved(last) == StorageChoice.WebDav
            ? cloudSettings.Nextcloud
            : cloudSettings.WebDav;

    private void ClearWebDavPasswordOnProfileChange(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Any text change clears the password and unchecks the eye toggle, so the field is hidden
        // again.
        if (args.Property == TextBox.TextProperty)
        {
            ServerPassword.Text = "";
            ServerPasswordEye.IsChecked = false;
        }
    }

    private void FillWebDavProfile()
    {
        var profile = SelectedWebDavProfile;
        ServerUrl.Text = profile.Address;
        ServerUser.Text = profile.UserName;
    }

    private void GeneralSettingsClicked(object sender, RoutedEventArgs e) => OpenSettings();

    private bool SaveGeneralSettings(SettingsWindow.Options options)
    {
        // Clipboard options take effect in memory even if saving them fails. Idle lock and browser
        // take effect only once saved or when unchanged.
        clipboardOptions = options.Clipboard;
        var clipboardSaved = preferences.RememberClipboardOptions(clipboardOptions);
        // Each value is written only when it differs from the stored one; an unchanged value
        // counts as saved.
        var idleLockSaved = idleLockOptions == options.IdleLock || preferences.RememberIdleLockOptions(options.IdleLock);
        if (idleLockSaved)
        {
            idleLockOptions = options.IdleLock;
            MarkActive();
        }
        var browserSaved = options.BrowserEnabled == browserEnabled || preferences.SetBrowserEnabled(options.BrowserEnabled);
        if (browserSaved)
        {
            browserEnabled = options.BrowserEnabled;
            UpdateBrowserListener();
        }
        var startupSaved = SaveWindowsStartupSettings(options);
        var backupsSaved = options.Backups == preferences.GetBackupOptions() || preferences.RememberBackupOptions(options.Backups);
        var viewSaved = options.StartupView == preferences.GetStartupView() || preferences.SetStartupView(options.StartupView);
        var browserLinkSaved = options.LinkBrowser == preferences.GetLinkBrowser() || preferences.SetLinkBrowser(options.LinkBrowser);
        ThemeSwitch.IsChecked = options.Dark;
        // Dark equal to "not light" means the theme is unchanged. For example, Dark true with
        // IsLightTheme false skips the write.
        var themeSaved = options.Dark != preferences.IsLightTheme() || preferences.SetTheme(options.Dark);
        // The result is true only when every part succeeded, and the status line is flagged as an
        // error otherwise.
        var saved = browserSaved && clipboardSaved && idleLockSaved && startupSaved && backupsSaved && viewSaved && browserLinkSaved && themeSaved;
        Status(saved ? "Einstellungen gespeichert." : "Ein Teil der Einstellungen konnte nicht gespeichert werden.", !saved);
        return saved;
    }

    /// <summary>
    /// Off Windows there is nothing to save, so it reports success.
    /// </summary>
    private bool SaveWindowsStartupSettings(SettingsWindow.Options options)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        var tray = options.NotificationArea == preferences.UseNotificationArea();
        // A notification-area change counts only if it is applied and persisted; on failure the
        // stored setting is reapplied. Without a classic desktop lifetime a requested change stays
        // unsaved.
        if (!tray && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            tray = SetNotificationArea(options.NotificationArea, lifetime) == options.NotificationArea &&
                preferences.SetUseNotificationArea(options.NotificationArea);
            if (!tray) SetNotificationArea(preferences.UseNotificationArea(), lifetime);
        }
        try
        {
            // Startup registration is touched only when an option is given and it differs from the
            // current state. The listed exceptions return false, and a tray change already made
            // remains in effect.
            if (options.StartWithWindows is { } start && start != WindowsStartup.IsEnabled())
            {
                WindowsStartup.SetEnabled(start);
            }
            var hide = options.HideOnClose == preferences.HideOnClose() || preferences.SetHideOnClose(options.HideOnClose);
            return tray && hide;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Loads the library, then imports the vault's custom templates into it. Returns null on
    /// success or a status message on failure, in which case portableTemplates may hold the loaded
    /// but not updated library.
    /// </summary>
    private async Task<string?> LoadPortableTemplatesForVaultAsync(VaultData openedData)
    {
        try
        {
            portableTemplates = await templateLibrary.LoadAsync();
            portableTemplates = await templateLibrary.ImportAsync(portableTemplates, openedData.CustomTemplates);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            return "Tresor geöffnet. Die portable Vorlagenbibliothek konnte nicht geladen oder aktualisiert werden.";
        }
    }

    private async void EditTemplatesClicked(object sender, RoutedEventArgs e)
        => await OpenTemplateEditorAsync(false);

    private async Task OpenTemplateEditorAsync(bool newTemplate)
    {
        // An open editor is focused rather than opened a second time.
        if (busy || HasUnsavedEntry() || dialog is not null)
        {
            return;
        }
        if (templateEditor is { } existing)
        {
            existing.FocusName();
            return;
        }
        TemplateLibrary.Snapshot? loaded = null;
        await RunAsync(async () => loaded = await templateLibrary.LoadAsync());
        // loaded stays null when the load did not complete, and then no editor opens.
        if (loaded is null)
        {
            return;
        }
        portableTemplates = loaded;
        var panel = new TemplateEditorPane
        {
            SaveLibraryAsync = SaveCustomTemplatesAsync,
            AskAsync = (title, message, action, value) => AskAsync(title, message, action, value),
            AskAboutDraftAsync = () => ShowModalAsync<string>(UnsavedChangesDialog.Create("Möchtest du die Änderungen an der Vorlage speichern?"))
        };
        panel.CloseRequested += CloseTemplateEditor;
        panel.Load(portableTemplates.Templates, newTemplate);
        UpdateTemplateUsage(panel);
        // The editor is stored before placement and the command-state update, which run with it
        // already set.
        templateEditor = panel;
        PlaceTemplateEditor();
        UpdateCommandState();
        panel.FocusName();
    }

    private void UpdateTemplateUsage(TemplateEditorPane editor)
    {
        // Collects the template ids used by retained entries, plus a lookup from template id to
        // the field keys that have a non-empty value in any such entry. Keys may repeat within a
        // group.
        var usedIds = data.RetainedEntries.Select((entry) => entry.TemplateId).ToHashSet(StringComparer.Ordinal);
        var fields = data.RetainedEntries.SelectMany((entry) => entry.Fields
            .Where((field) => field.Value.Length != 0)
            .Select((field) => (entry.TemplateId, field.Key))).ToLookup((field) => field.TemplateId,
            (field) => field.Key, StringComparer.Ordinal);
        editor.SetUsage(usedIds, fields);
    }
}
