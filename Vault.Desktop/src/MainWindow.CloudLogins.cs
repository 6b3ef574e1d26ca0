/*
 * Manages the window's cloud-provider sign-ins and some entry-list interactions. Saved logins are
 * restored at startup from per-provider caches opened through preferences and registered in
 * cloudLogins. Each session is kept in its own field, or in registeredCloudSessions for providers
 * without one. MakeCloudStore turns the current choice's session into a vault store that draws on
 * that session's token source or CLI runner. Browser OAuth sessions write refreshed tokens back to
 * their cache through a callback set on restore or first save. The rest builds context menus on
 * demand, renames entries while archiving the old version, sorts the entry list per view and
 * exports entries to a chosen file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Vault.Core;
namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sign-out runs through RunAsync first. lastVault is cleared only afterwards, so a later
    /// Nextcloud store uses the configured address rather than the old vault's.
    /// </summary>
    private async void DisconnectCloudClicked(object? sender, RoutedEventArgs e)
    {
        await RunAsync(SignOutOfCloudAsync);
        lastVault = null;
    }

    /// <summary>
    /// Drops the in-memory session and its saved login. Proton Drive has no cloudLogins entry; its
    /// remembered flag lives in preferences, and that call's result is returned. For other choices
    /// the result is true when no cache was registered, otherwise whatever cache.Forget reports.
    /// Choices without a dedicated field are removed from registeredCloudSessions.
    /// </summary>
    private bool ForgetCloudLogin(StorageChoice choice)
    {
        if (choice == StorageChoice.ProtonDriveDirect)
        {
            protonDriveCli = null;
            return preferences.RememberProtonDriveConnection(false);
        }
        if (choice == StorageChoice.Nextcloud) nextcloudSession = null;
        else if (choice == StorageChoice.GoogleDriveDirect) googleDriveSession = null;
        else if (choice == StorageChoice.DropboxDirect) dropboxSession = null;
        else if (choice == StorageChoice.OneDriveDirect) oneDriveSession = null;
        else registeredCloudSessions.Remove(choice);
        return !cloudLogins.Remove(choice, out var cache) || cache.Forget();
    }

    private async Task DisconnectOneDriveAsync(OneDriveSession session)
    {
        // Only MSAL exceptions are swallowed, so an identity-library failure does not abort the
        // disconnect; other exceptions still propagate.
        try { await session.DisconnectAsync(); } catch (Microsoft.Identity.Client.MsalException) { }
    }

    /// <summary>
    /// Each arm applies only when that provider's session exists, so a choice the user has not
    /// signed in to falls through to the exception. Nextcloud uses the last vault's address when
    /// that vault came from Nextcloud, otherwise the configured address.
    /// </summary>
    private IVaultStore MakeCloudStore() => CurrentStorage switch
    {
        var choice when choice == StorageChoice.Box && registeredCloudSessions.TryGetValue(choice, out var session) => new BoxVaultStore(session.GetAccessTokenAsync),
        var choice when choice == StorageChoice.StratoHiDrive && registeredCloudSessions.TryGetValue(choice, out var session) => new StratoHiDriveVaultStore(session.GetAccessTokenAsync),
        StorageChoice choice when choice == StorageChoice.ProtonDriveDirect && protonDriveCli is not null => new ProtonDriveVaultStore(protonDriveCli.RunAsync),
        var choice when choice == StorageChoice.Nextcloud && nextcloudSession is { } session => session.CreateStore(lastVault?.Provider == StorageChoice.Nextcloud.Id ? lastVault.Address : cloudSettings.Nextcloud.Address),
        var choice when choice == StorageChoice.GoogleDriveDirect && googleDriveSession is { } session => new GoogleDriveVaultStore(session.GetAccessTokenAsync),
        var choice when choice == StorageChoice.DropboxDirect && dropboxSession is not null => new DropboxVaultStore(dropboxSession.GetAccessTokenAsync),
        var choice when choice == StorageChoice.OneDriveDirect && oneDriveSession is not null => new OneDriveVaultStore(oneDriveSession.GetAccessTokenAsync),
        _ => throw new ArgumentException("Melde dich zuerst bei " + CloudLoginName + " an.")
    };

    private Task RestoreProtonDriveConnectionAsync()
    {
        // Does nothing unless Proton Drive is selected, no CLI is open yet, the connection was
        // remembered and the CLI is available under the root directory.
        if (!UsingProtonDrive || protonDriveCli is not null || !preferences.UsesProtonDriveConnection() || !ProtonDriveCli.IsAvailable(preferences.RootDirectory)) return Task.CompletedTask;
        return RunAsync(async () =>
        {
            // A single twelve-second budget covers both opening the CLI and the sign-in check.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try
            {
                var cli = await ProtonDriveCli.OpenAsync(preferences.RootDirectory, timeout.Token);
                // Only a signed-in CLI is kept; otherwise the remembered flag is cleared so later
                // starts skip the attempt. If OpenAsync throws or times out, the flag stays, but
                // the finally block still refreshes the controls.
                if (await cli.IsSignedInAsync(timeout.Token)) { protonDriveCli = cli; return; }
                preferences.RememberProtonDriveConnection(false);
            }
            finally { UpdateCloudControls(); }
        });
    }

    /// <summary>
    /// True only if a cache was registered for the choice this run, by restore or save, and that
    /// cache reports being remembered.
    /// </summary>
    private bool HasSavedLogin(StorageChoice choice) => cloudLogins.TryGetValue(choice, out var cache) && cache.IsRemembered;
    /// <summary>
    /// Google Drive and Strato HiDrive use fixed cache names; every other choice uses its Name,
    /// with the registration passed alongside.
    /// </summary>
    private DesktopPreferences.CloudLoginCache OpenCloudLogin(StorageChoice choice, string registration) =>
        preferences.OpenCloudLogin(
            choice == StorageChoice.GoogleDriveDirect ? "GoogleDrive" :
            choice == StorageChoice.StratoHiDrive ? "StratoHiDrive" : choice.Name, registration);

    private void RestoreCloudLogins()
    {
        // Nextcloud's cache is opened with an empty registration string.
        nextcloudSession = RestoreCloudLogin(StorageChoice.Nextcloud, "",
            data => NextcloudSession.RestoreRememberedLogin(data, null)
        );
        var oneDriveRegistration = cloudSettings.OneDriveClientId;
        // The OneDrive cache is keyed on the client id as text, so a different client id opens a
        // different cache.
        oneDriveSession = RestoreCloudLogin(StorageChoice.OneDriveDirect, oneDriveRegistration.ToString(),
            data => OneDriveSession.Restore(oneDriveRegistration, data)
        );
        if (oneDriveSession is not null)
        {
            // The indexer finds this entry because RestoreCloudLogin registers the cache whenever
            // it returns a session.
            var cache = cloudLogins[StorageChoice.OneDriveDirect];
            // Later changes to the OneDrive token cache are written back to the same saved login.
            oneDriveSession.OnCacheChanged(data => cache.Save(data, true));
        }
        dropboxSession = RestoreBrowserLogin(StorageChoice.DropboxDirect, DropboxSession.Registration(cloudSettings.DropboxAppKey));
        // Google Drive is restored only when preferences hold a registration for it.
        if (preferences.GetGoogleDriveRegistration() is { } googleDrive)
            googleDriveSession = RestoreBrowserLogin(StorageChoice.GoogleDriveDirect, googleDrive.Registration);
        // Every storage choice with a browser registration gets a restore attempt. Successful
        // sessions land in registeredCloudSessions, which MakeCloudStore reads for Box and Strato
        // HiDrive.
        foreach (var choice in StorageChoice.All)
            if (preferences.GetBrowserRegistration(choice) is { } registration &&
                RestoreBrowserLogin(choice, registration) is { } session)
                registeredCloudSessions[choice] = session;
    }

    /// <summary>
    /// The cache hands its stored bytes to restore. It is registered in cloudLogins only when a
    /// session comes back, and a failed restore leaves any existing entry untouched.
    /// </summary>
    private T? RestoreCloudLogin<T>(StorageChoice choice, string registration, Func<byte[], T> restore) where T : class
    {
        var cache = OpenCloudLogin(choice, registration);
        var session = cache.Restore(restore);
        if (session is not null) cloudLogins[choice] = cache;
        return session;
    }

    private BrowserOAuthSession? RestoreBrowserLogin(StorageChoice choice, BrowserOAuthSession.Registration registration)
    {
        var session = RestoreCloudLogin(choice, registration.ClientId,
            data => BrowserOAuthSession.Restore(registration, data));
        if (session is not null)
        {
            var cache = cloudLogins[choice];
            // Each refresh-token change overwrites the cache, passing true, unlike the first save
            // in SaveCloudLogin.
            session.RefreshTokenChanged = data => cache.Save(data, true);
        }
        return session;
    }
    /// <summary>
    /// Returns null without registering when the save fails, so cloudLogins holds only caches that
    /// stored data.
    /// </summary>
    private DesktopPreferences.CloudLoginCache? SaveCloudLogin(StorageChoice choice, string registration, byte[] data)
    {
        var cache = OpenCloudLogin(choice, registration);
        if (!cache.Save(data, false)) return null;
        cloudLogins[choice] = cache;
        return cache;
    }
    /// <summary>
    /// Stores the exported login and, only on success, wires refresh-token changes to the same
    /// cache. When nothing was stored, it returns false and leaves the callback unset.
    /// </summary>
    private bool RememberBrowserLogin(StorageChoice choice, BrowserOAuthSession.Registration registration, BrowserOAuthSession session)
    {
        var cache = SaveCloudLogin(choice, registration.ClientId, session.ExportRememberedLogin());
        if (cache is null) return false;
        session.RefreshTokenChanged = data => cache.Save(data, true);
        return true;
    }

    private void CategoryContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // A menu appears only when selection may change, the vault is writable, no edit is
        // unsaved, and the row is a category option with a non-null Id.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry() || FindContextItem(CategoryList, e) is not { Content: CategoryOption { Id: not null } option } item) return;
        // Looked up by id so the handlers act on the category object held in data.
        var target = data!.Categories.FirstOrDefault(category => category.Id == option.Id);
        if (target is null) return;
        var rename = new MenuItem { Header = "Umbenennen…" };
        var remove = new MenuItem { Header = "Löschen…" };
        rename.Click += async (_, _) => await EditCategoryAsync(target);
        remove.Click += async (_, _) => await RemoveCategoryAsync(target);
        OpenContextMenu(item, e, rename, remove);
    }

    private void EntryContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (!CanChangeEntrySelection)
            return;
        var entryRow = FindContextItem(EntryList, e);
        // A request over empty list space gets only the template menu, anchored on the list
        // itself.
        if (entryRow?.Content is not Entry entry)
        {
            OpenContextMenu(EntryList, e, NewFromTemplateMenu());
            return;
        }
        var copy = new MenuItem { Header = "Alles kopieren" };
        ToolTip.SetTip(copy, "Kopiert auch verdeckte Feldwerte und die Notiz.");
        // Copy stays enabled on a read-only vault; rename and delete also need writable data and
        // no unsaved entry.
        var changeable = Writable && !HasUnsavedEntry();
        var rename = new MenuItem { Header = "Umbenennen…", IsEnabled = changeable };
        var remove = new MenuItem { Header = "Löschen…", IsEnabled = changeable };
        copy.Click += async (_, _) => await CopyAllAsync(entry.Id);
        rename.Click += async (_, _) => await RenameEntryAsync(entry);
        remove.Click += async (_, _) => await RemoveEntryAsync(entry);
        OpenContextMenu(entryRow, e, NewFromTemplateMenu(), new Separator(), copy, rename, remove);
    }

    /// <summary>
    /// Takes the row from the event source or its nearest ListBoxItem ancestor, provided that row
    /// belongs to this list and not a nested one.
    /// </summary>
    private static ListBoxItem? FindContextItem(ListBox list, ContextRequestedEventArgs e)
    {
        if (e.Source is Visual source &&
            ((source as ListBoxItem) ?? source.FindAncestorOfType<ListBoxItem>()) is { } item &&
            item.FindAncestorOfType<ListBox>() == list) return item;
        // When the request has no position relative to the list, it falls back to the selected
        // row's container; otherwise there is no row.
        return !e.TryGetPosition(list, out _) && list.SelectedIndex >= 0 ? list.ContainerFromIndex(list.SelectedIndex) as ListBoxItem : null;
    }

    private MenuItem NewFromTemplateMenu() => new()
    {
        Header = "Neu aus Vorlage",
        IsEnabled = Writable && !HasUnsavedEntry(),
        ItemsSource = NewEntryActions()
    };

    /// <summary>
    /// Lists one item per built-in template, then an item headed "-", then the own-template and
    /// template-editor actions.
    /// </summary>
    private MenuItem[] NewEntryActions()
    {
        var templates = EntryTemplates.BuiltIn.Select(template =>
        {
            var item = new MenuItem { Header = template.Name };
            item.Click += (_, _) => BeginNewEntry(template);
            return item;
        });
        var own = new MenuItem { Header = "Aus eigener Vorlage…" };
        own.Click += async (_, _) => await ChooseOwnTemplateAsync();
        var editor = new MenuItem { Header = "Vorlage erstellen…" };
        editor.Click += async (_, _) => await OpenTemplateEditorAsync(true);
        return [.. templates, new MenuItem { Header = "-" }, own, editor];
    }

    private void EntryDetailContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Skips a request already handled, for example by OpenContextMenu on an inner control, so
        // that menu is not replaced.
        if (!CanChangeEntrySelection || e.Handled) return;
        var add = new MenuItem { Header = "Neues Feld", ItemsSource = NewFieldActions(), IsEnabled = CanAddEntryField };
        // While editing, the delete action targets the edited copy rather than the list's current
        // entry.
        var selectedEntry = editing ? editedEntry : CurrentEntry;
        var remove = new MenuItem { Header = "Löschen…", IsEnabled = selectedEntry is not null && Writable && !HasUnsavedEntry() };
        remove.Click += async (_, _) => { if (selectedEntry is not null) await RemoveEntryAsync(selectedEntry); };
        OpenContextMenu(EntryDetail, e, NewFromTemplateMenu(), add, new Separator(), remove);
    }

    private static void OpenContextMenu(Control row, ContextRequestedEventArgs e, params Control[] actions)
    {
        // Setting Handled stops outer controls from opening their own menu for the same request.
        e.Handled = true;
        var menu = new ContextMenu { ItemsSource = actions };
        row.ContextMenu = menu;
        // On close, the property is cleared only if this menu is still attached, so a newer menu
        // set meanwhile stays.
        menu.Closed += (_, _) => { if (row.ContextMenu == menu) row.ClearValue(ContextMenuProperty); };
        menu.Open(row);
    }

    private async Task RenameEntryAsync(Entry entry)
    {
        // Checks are repeated because the menu may be clicked after state has changed. The entry
        // must still be in data, and a cancelled dialog or an unchanged title ends the rename.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry() || !data!.Entries.Contains(entry) ||
            await AskAsync("Eintrag umbenennen", "Titel", "Speichern", entry.Title, EntryTitle.MaxLength) is not { } name ||
            name == entry.Title) return;
        await RunAsync(async () =>
        {
            var renamed = entry with { Title = name };
            // Replaces the entry in place and records the old version in the archive with the
            // current UTC time, both in one save.
            await SaveAsync((data with { Entries = data.Entries.Replace(entry, renamed) }).WithArchive(data.Archive.Remember(entry, DateTimeOffset.UtcNow)));
            RecordEntryUse(entry.Id);
            RefreshLists(CurrentCategory, CurrentEntry?.Id);
        });
    }

    private EntrySort SortFor(EntryView view) => view == EntryView.Recent ? recentEntrySort : entrySort;

    private IOrderedEnumerable<Entry> SortEntries(IEnumerable<Entry> entries, EntryView view)
    {
        // Titles compare by current culture ignoring case, so "apple" and "Apple" sort together.
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        // Recent view with Default sorts by entryUse value descending, ties by title. Default
        // elsewhere and Ascending both reach the last arm, sorting by title ascending.
        return SortFor(view) switch
        {
            EntrySort.Descending => entries.OrderByDescending(entry => entry.Title, comparer),
            EntrySort.FavoritesFirst => entries.OrderByDescending(entry => entry.IsFavorite).ThenBy(entry => entry.Title, comparer),
            EntrySort.Default when view == EntryView.Recent =>
                entries.OrderByDescending(entry => entryUse![entry.Id]).ThenBy(entry => entry.Title, comparer),
            _ => entries.OrderBy(entry => entry.Title, comparer)
        };
    }

    private void EntrySortClicked(object? sender, RoutedEventArgs e)
    {
        var view = CurrentCategory.View;
        // Re-syncing the buttons undoes the toggle the click already applied.
        if (!CanChangeEntrySelection || HasUnsavedEntry()) { UpdateEntrySortButtons(view); return; }
        // Any sender other than the two sort buttons selects favorites first.
        var sort = sender == SortAscending ? EntrySort.Ascending : sender == SortDescending ? EntrySort.Descending : EntrySort.FavoritesFirst;
        // In Recent view, clicking the active sort returns to Default, which orders by use; other
        // views simply take the clicked sort.
        if (view == EntryView.Recent)
            recentEntrySort = recentEntrySort == sort ? EntrySort.Default : sort;
        else entrySort = sort;
        RefreshEntries(CurrentEntry?.Id);
    }

    private void UpdateEntrySortButtons(EntryView view)
    {
        var sort = SortFor(view);
        // Ascending also shows as checked for Default outside Recent, because Default sorts
        // ascending there.
        SortAscending.IsChecked = sort == EntrySort.Ascending || (sort == EntrySort.Default && view != EntryView.Recent);
        SortDescending.IsChecked = sort == EntrySort.Descending;
        SortFavorites.IsChecked = sort == EntrySort.FavoritesFirst;
    }

    private async void ExportEntriesClicked(object? sender, RoutedEventArgs e)
    {
        // Nothing happens while busy, with an unsaved entry, without a cipher, with a dialog open,
        // or with no entries.
        if (busy || HasUnsavedEntry() || cipher is null || dialog is not null || data!.Entries.IsEmpty) return;
        // Captures the list as currently shown, filtered and sorted, before any dialog opens.
        var shown = EntryList.Items.OfType<Entry>().ToArray();

        await RunAsync(async () =>
        {
            var choice = await ShowEntryExportDialogAsync(shown.Length);
            if (choice is null) return;
            var format = choice.Format;
            using var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Exportdatei speichern",
                SuggestedFileName = $"Belrenix-Export-{DateTime.Today:yyyy-MM-dd}.{format.Extension}",
                DefaultExtension = format.Extension,
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType(format.Name) { Patterns = ["*." + format.Extension] }]
            });
            if (file is null) return;
            // Export needs a local filesystem path; a picker result without one fails with an
            // IOException.
            var path = file.TryGetLocalPath() ?? throw new System.IO.IOException("Wähle einen Dateisystempfad für den Export.");
            // The extension must match the chosen format, ignoring case, so "export.CSV" passes
            // for a csv format.
            if (!string.Equals(System.IO.Path.GetExtension(path), "." + format.Extension, System.StringComparison.OrdinalIgnoreCase))
                throw new System.ArgumentException("Speichere die Exportdatei mit der Endung ." + format.Extension + ".");
            // Exports from this snapshot, so changes to data during the write do not affect the
            // file.
            var snapshot = data!;
            Entry[] entries = choice.UseCurrentView ? shown :
                [.. snapshot.Entries.OrderBy(entry => entry.Title, System.StringComparer.CurrentCultureIgnoreCase)];
            // Writing on the thread pool keeps the window responsive during large exports.
            await System.Threading.Tasks.Task.Run(() => VaultEntryExport.WriteFile(path, snapshot, entries, choice));
            // One entry gives the singular message; otherwise the count is shown, for example "3
            // Einträge exportiert.".
            Status(entries.Length == 1 ? "Ein Eintrag exportiert." : $"{entries.Length} Einträge exportiert.", false);
        });
    }
}
