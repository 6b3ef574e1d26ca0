/*
 * Runs the unlock flow and the entry lists of the main window. Unlocking builds a store from the
 * chosen storage (direct cloud, WebDAV server or local file), then either encrypts and writes a
 * new empty vault or reads and decrypts an existing one. The shared window state (cipher, store,
 * revision, data) is assigned only after that succeeds, and then the vault page is shown.
 * RefreshLists rebuilds the category list and calls RefreshEntries, which filters and sorts
 * entries and passes the resulting selection to ShowEntry and PopulateEntry. UpdateCommandState
 * and UpdateMenuState derive the enabled and visible controls from the busy, cipher, editing and
 * unsaved-draft state, and the refreshing flag is raised around programmatic changes so that
 * change handlers skip them.
 */
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Prefills the address only when the remembered vault's storage type equals the current
    /// choice. For server storage, a remembered address equal to the selected WebDAV profile's
    /// address loads the whole profile; any other address sets only the URL.
    /// </summary>
    private void FillLastVaultAddress()
    {
        // A direct cloud target is configured, not remembered: it must never be filled into
        // the WebDAV form and must never steer storage-type detection.
        if (UsingDirectCloud) return;

        var last = lastVault;
        if (last is not null && StorageChoice.ForSaved(last) == CurrentStorage)
        {
            // For local storage the remembered address is the file path itself.
            if (!UsingServer) LocalPath.Text = last.Address;
            else if (last.Address == SelectedWebDavProfile.Address) FillWebDavProfile();
            else ServerUrl.Text = last.Address;
        }
        // No recent vault for this type (or a removed profile): fall back to the saved profile.
        else if (UsingServer && SelectedWebDavProfile.Address.Length != 0)
        {
            FillWebDavProfile();
        }
    }
    /// <summary>
    /// Once the text differs from the suggested key path, the suggestion is dropped, so the typed
    /// path is no longer treated as the automatic suggestion.
    /// </summary>
    private void KeyPathChanged(object? sender, TextChangedEventArgs e)
    {
        if (KeyPathInput.Text != suggestedKeyFilePath) suggestedKeyFilePath = null;
        // The tooltip repeats the full path and is cleared by passing null when the box is empty.
        ToolTip.SetTip(KeyPathInput, string.IsNullOrEmpty(KeyPathInput.Text) ? null : KeyPathInput.Text);
        // Outside create mode the clear button follows whether a non-blank path is present. In
        // create mode and before the window is ready, its visibility is left unchanged.
        if (ready && !Creating) ClearKeyButton.IsVisible = !string.IsNullOrWhiteSpace(KeyPathInput.Text);
    }
    private async void PickVaultClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await PickStorageFileAsync();

    /// <summary>
    /// In create mode a save dialog picks where a new key file is written, and that path is kept
    /// for the vault being created. Otherwise an existing key file is opened and selected.
    /// </summary>
    private async void PickKeyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var file = await PickAsync(KeyFileType, "tresor.pvkey", Creating);
            if (file is null) return;
            if (Creating)
            {
                // The vault and the key file must be different files. The check applies only to
                // local storage with a path entered, because server and cloud addresses are not
                // file paths.
                if (!UsingDirectCloud && !UsingServer && !string.IsNullOrWhiteSpace(LocalPath.Text) && SamePath(file, LocalPath.Text))
                    throw new ArgumentException("Tresor und Schlüsseldatei brauchen verschiedene Dateipfade.");
                await KeyFile.CreateAsync(file);
                // AccessAsync in create mode reads this path to protect the new vault.
                createdKeyFilePath = file;
                Status("Schlüsseldatei erzeugt. Bewahre eine Kopie getrennt vom Tresor auf.", false);
            }
            else SelectKeyFile(file);
            UpdateAccessForm();
        });
    }

    /// <summary>
    /// Clears every source of a key path: the file created in this session, the suggestion and the
    /// typed text. keyFileSuggestionCleared records that the user removed the suggestion.
    /// </summary>
    private void ClearKeyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        createdKeyFilePath = null;
        ResetKeyFileSuggestion();
        keyFileSuggestionCleared = true;
        KeyPathInput.Text = "";
        UpdateAccessForm();
        Status("Auswahl der Schlüsseldatei entfernt.", false);
    }

    /// <summary>
    /// Returns the local path of the chosen file, or null when the dialog is canceled. A save
    /// dialog is shown when save is true; otherwise a single-selection open dialog is filtered to
    /// the given type plus all files.
    /// </summary>
    private async Task<string?> PickAsync(Avalonia.Platform.Storage.FilePickerFileType type, string suggestedName, bool save = false, string? startDirectory = null)
    {
        // A startDirectory, when given, is resolved to a folder item that is disposed after the
        // dialog.
        using var start = startDirectory is null ? null : await StorageProvider.TryGetFolderFromPathAsync(startDirectory);
        var file = save
            ? await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Speicherort auswählen",
                SuggestedFileName = suggestedName,
                SuggestedStartLocation = start,
                DefaultExtension = Path.GetExtension(suggestedName).Substring(1),
                FileTypeChoices = [type]
            })
            : (await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Datei auswählen",
                FileTypeFilter = [type, AllFiles],
                AllowMultiple = false,
                SuggestedStartLocation = start
            })).FirstOrDefault();
        if (file is null) return null;
        // The storage item is disposed after its path is read. A choice without a local path
        // throws an IOException instead of returning null, so callers can tell cancellation apart
        // from an unusable location.
        using (file)
            return file.TryGetLocalPath() ?? throw new IOException("Der gewählte Speicherort hat keinen Dateisystempfad.");
    }
    /// <summary>
    /// Both paths are made absolute before comparing, so a relative name and its full path in the
    /// current directory count as equal. Case is ignored only on Windows.
    /// </summary>
    private static bool SamePath(string first, string second)
        => string.Equals(Path.GetFullPath(first), Path.GetFullPath(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Unlocking runs without being awaited, because the handler returns void.
    /// </summary>
    private void AccessClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = UnlockAsync();

    /// <summary>
    /// Enter in the password box starts an unlock; marking the event handled stops further
    /// processing of that key.
    /// </summary>
    private void MasterKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _ = UnlockAsync();
    }

    /// <summary>
    /// Common entry for every unlock trigger. While another operation is busy it returns at once,
    /// so a repeated press does not start a second unlock.
    /// </summary>
    private async Task UnlockAsync(bool useHello = false, DesktopPreferences.AutoOpenVault? autoOpen = null)
    {
        if (busy) return;
        await AccessAsync(useHello, autoOpen);
    }

    /// <summary>
    /// Each precheck (backoff, store construction, new-password validation) reports through Status
    /// and returns before any vault work runs. The window state changes only after the vault is
    /// created or opened, so a failure leaves the previous state in place.
    /// </summary>
    private async Task AccessAsync(bool useHello, DesktopPreferences.AutoOpenVault? autoOpen)
    {
        // While a backoff from earlier failures is running, no attempt is made, so retries are
        // limited to the pace the backoff allows.
        var backoff = unlockBackoff.Remaining;
        if (backoff > TimeSpan.Zero)
        {
            Status($"Zu viele Versuche. Versuche es in {RetryTime()} erneut.", true);
            return;
        }
        IVaultStore currentStore;
        try
        {
            // Building the store validates the form, and its ArgumentException messages are shown
            // to the user as they are.
            currentStore = MakeStore();
        }
        catch (Exception exception)
        {
            Status(exception.Message, true);
            return;
        }

        // The mode and password are captured before the asynchronous work, so later edits to the
        // form do not affect this run.
        var creating = Creating;
        var password = MasterPassword.Text ?? "";
        // A new vault needs a valid master password, typed twice unless it was generated.
        if (creating && ValidateNewMasterPassword("", password, UsingGeneratedPassword ? password : ConfirmPassword.Text ?? "") is { } problem)
        {
            Status(problem, true);
            return;
        }
        var message = "Tresor wird entschlüsselt …";
        Status(creating ? "Tresor wird erstellt …" : message);
        await RunAsync(async () =>
        {
            VaultCipher opened;
            VaultData openedData;
            byte[] encrypted;
            string openedRevision;
            string? openedKeyPath;
            byte[]? keyFile;
            if (creating)
            {
                // The key file generated in create mode, if any, protects the new vault.
                openedKeyPath = createdKeyFilePath;
                // In create mode only the key file generated in this session is used; the typed
                // key path is ignored.
                keyFile = openedKeyPath is null ? null : await KeyFile.ReadAsync(openedKeyPath);
                // Key derivation and encryption run on the thread pool so the UI thread stays
                // responsive.
                opened = await Task.Run(() => VaultCipher.Create(password, keyFile));
                openedData = VaultData.Empty;
                try
                {
                    encrypted = await Task.Run(() => opened.Encrypt(openedData, openedKeyPath));
                    // No expected revision: a store refuses to write over an existing vault.
                    openedRevision = await currentStore.WriteAsync(encrypted, null);
                }
                catch
                {
                    // If encryption or the write fails, the new cipher is never assigned to the
                    // window, so it is disposed here before the error propagates.
                    opened.Dispose();
                    throw;
                }
            }
            else
            {
                try
                {
                    // The revision read with the bytes is kept and assigned to the window state
                    // only if opening succeeds.
                    var snapshot = await currentStore.ReadAsync();
                    encrypted = snapshot.Bytes;
                    openedRevision = snapshot.Revision;
                    // The typed key path is trimmed, and a blank one is passed as null. A null
                    // result from ResolveKeyFileAsync means no key file is read.
                    openedKeyPath = await ResolveKeyFileAsync(encrypted, string.IsNullOrWhiteSpace(KeyPathInput.Text) ? null : KeyPathInput.Text.Trim());
                    keyFile = openedKeyPath is null ? null : await KeyFile.ReadAsync(openedKeyPath);
                    (opened, openedData) = useHello
                        ? await OpenWithWindowsHelloAsync(currentStore, encrypted, keyFile)
                        : await Task.Run(() => VaultCipher.Open(encrypted, password, keyFile));
                }
                catch (Exception error)
                {
                    // Every failure in this block counts toward the backoff, including store read
                    // errors, not only wrong credentials.
                    unlockBackoff.Fail();
                    // A wrong password or key file makes the decryption fail; with Windows Hello, a
                    // stored unlock key that no longer fits.
                    if (error is CryptographicException) throw new VaultAuthenticationException(useHello
                        ? "Windows Hello konnte den Tresor nicht entsperren. Verwende dein Masterpasswort."
                        : "Masterpasswort oder Schlüsseldatei ist falsch.");
                    // Exceptions other than CryptographicException pass through unchanged.
                    throw;
                }
            }

            // From here on the opened vault becomes the window's state. Until this point nothing
            // shared had been touched.
            cipher = opened;
            store = currentStore;
            revision = openedRevision;
            lastEncrypted = encrypted;
            data = openedData;
            RememberActiveKeyFile(opened, openedKeyPath);
            // Where the vault came from is preselected on the next start.
            lastVault = new(CurrentStorage.Id, currentStore.Name, UsingServer || UsingNextcloud);
            preferences.RememberLastVault(lastVault);
            // The password is cleared only after success, so a failed attempt leaves the typed
            // text for correction.
            ResetMasterPassword();
            // A successful unlock resets the failure backoff.
            unlockBackoff.Reset();
            // Windows Hello enrollment is attempted only when its checkbox is set. A message from
            // it is shown as an error, because Status receives helloMessage is not null.
            var helloMessage = EnableHelloForVault.IsChecked == true ? await RememberWindowsHelloAsync(currentStore, opened, keyFile) : null;
            var templateMessage = await LoadPortableTemplatesForVaultAsync(openedData);
            // The saved use of entries fills the recent view again.
            entryUse = preferences.GetEntryUse();
            VaultPage.IsVisible = LockButton.IsVisible = true;
            LocationLabel.Text = currentStore.Name;
            ToolTip.SetTip(LocationLabel, currentStore.Name);
            PlaceTemplateEditor();
            RefreshLists(StartupCategory(), null);
            UpdateBrowserListener();
            MarkActive();
            // Message priority is the Hello message, then the template message, then created,
            // opened or auto-opened depending on the mode.
            Status(helloMessage ?? templateMessage ?? (creating ? "Tresor erstellt." : autoOpen is null ? "Tresor geöffnet." : "Tresor automatisch geöffnet."), helloMessage is not null);
        });
    }

    /// <summary>Remaining wait time for the retry message, rounded up to whole seconds and never zero.</summary>
    private string RetryTime()
    {
        // Example: 2.3 seconds remaining rounds up to 3 seconds, and 0.4 seconds to 1. Max keeps
        // an already elapsed backoff at one second, which gives the singular wording.
        var seconds = Math.Max(1, (int)Math.Ceiling(unlockBackoff.Remaining.TotalSeconds));
        return seconds == 1 ? "eine Sekunde" : $"{seconds} Sekunden";
    }

    /// <summary>
    /// Storage types are checked in a fixed order: direct cloud first, then server, then local
    /// file.
    /// </summary>
    private IVaultStore MakeStore()
    {
        if (UsingDirectCloud) return MakeCloudStore();
        if (UsingServer)
        {
            // Malformed and relative URLs, as well as an empty or missing address, are rejected
            // before any connection is made.
            if (!Uri.TryCreate(ServerUrl.Text?.Trim(), UriKind.Absolute, out var uri))
                throw new ArgumentException("Gib die vollständige HTTPS-Adresse zur Tresordatei ein.");
            // A stored IONOS login must only ever be sent to the IONOS host.
            if (CurrentStorage == StorageChoice.IonosHiDrive && !StorageChoice.IsIonosWebDav(uri))
                throw new ArgumentException("Gib eine HTTPS-Adresse von webdav.hidrive.ionos.com ein.");
            // Missing user name or password fields are passed as empty strings.
            return new WebDavVaultStore(uri, ServerUser.Text ?? "", ServerPassword.Text ?? "");
        }
        // A blank path is rejected; any other text is handed to the file store unchecked here.
        if (string.IsNullOrWhiteSpace(LocalPath.Text)) throw new ArgumentException("Wähle eine Tresordatei aus.");
        return new FileVaultStore(LocalPath.Text);
    }
    /// <summary>
    /// NoCategory always comes first, followed by the vault's categories sorted by name, ignoring
    /// case in the current culture. For example, "bank" and "Auto" become "Auto", "bank".
    /// </summary>
    private CategoryOption[] VaultCategories()
    {
        var categories = new List<CategoryOption> { NoCategory };
        categories.AddRange(data.Categories.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => new CategoryOption(item.Id, item.Name, EntryView.Category)));
        return categories.ToArray();
    }

    /// <summary>
    /// The side list shows the quick views followed by the categories. The entry's category
    /// drop-down gets only the categories, including NoCategory.
    /// </summary>
    private void RefreshLists(CategoryOption category, Guid? entryId)
    {
        var categories = VaultCategories();
        // refreshing marks these selections as programmatic so selection handlers ignore them.
        refreshing = true;
        CategoryList.ItemsSource = QuickViews.Concat(categories).ToArray();
        // A category view is looked up by Id in the freshly built list, so the new instance is
        // selected. If that category no longer exists, AllCategories is selected instead. Quick
        // views are selected as passed.
        CategoryList.SelectedItem = category.View == EntryView.Category
            ? categories.FirstOrDefault(item => item.Id == category.Id) ?? AllCategories
            : category;
        EntryCategory.ItemsSource = categories;
        refreshing = false;
        RefreshEntries(entryId);
    }
    /// <summary>
    /// Entries are filtered first by the current view and then by the trimmed search text, then
    /// sorted for that view. The entry with entryId is reselected if it is still listed.
    /// </summary>
    private void RefreshEntries(Guid? entryId)
    {
        var category = CurrentCategory;
        var search = SearchEntries.Text?.Trim() ?? "";
        var filtered = data.Entries.Where(item => InView(item, category))
            .Where(item => Vault.Core.EntryTemplates.Matches(item, search, data.CustomTemplates));
        var entries = SortEntries(filtered, category.View).ToArray();
        UpdateEntrySortButtons(category.View);
        refreshing = true;
        EntryList.ItemsSource = entries;
        // When entryId is null or filtered out, nothing is selected.
        EntryList.SelectedItem = entries.FirstOrDefault(item => item.Id == entryId);
        refreshing = false;
        EmptyHeading.Text = entries.Length == 0 ? "Keine Einträge" : "Kein Eintrag ausgewählt";
        // An empty list explains an active search first, then the favorites and recent views.
        // Otherwise the hint depends on whether the vault is writable.
        EmptyDescription.Text = entries.Length == 0 && search.Length > 0 ? "Passe deine Suche an."
            : entries.Length == 0 && category.View == EntryView.Favorites ? "Markiere einen Eintrag mit dem Stern, damit er hier erscheint."
            : entries.Length == 0 && category.View == EntryView.Recent ? "Öffne einen Eintrag, damit er hier erscheint."
            : Writable ? "Wähle einen Eintrag aus oder lege einen neuen an." : "Wähle einen Eintrag aus.";
        EmptyFavorites.IsVisible = entries.Length == 0;
        EmptyFavorites.Text = EmptyDescription.Text;
        // Favorite cards appear only in the favorites view when no entry is selected; otherwise
        // the board is emptied.
        if (category.View == EntryView.Favorites && CurrentEntry is null) PopulateFavoriteCards(entries);
        else FavoriteBoard.ClearCards();
        // The detail pane follows whatever selection the rebuild produced.
        ShowEntry(CurrentEntry);
    }

    /// <summary>
    /// The recent view contains every entry with a recorded use. Category views match entries by
    /// CategoryId.
    /// </summary>
    private bool InView(Vault.Core.Entry entry, CategoryOption category) => category.View switch
    {
        EntryView.Favorites => entry.IsFavorite,
        EntryView.Recent => entryUse.ContainsKey(entry.Id),
        EntryView.All => true,
        _ => entry.CategoryId == category.Id
    };
    /// <summary>
    /// Selection and list changes are allowed only after startup, outside a refresh or busy
    /// operation, with no pending close, no open dialog or template editor, and an open vault.
    /// </summary>
    private bool CanChangeEntrySelection => ready && !refreshing && !busy && !closePending &&
        dialog is null && cipher is not null && templateEditor is null;
    private void SearchChanged(object? sender, TextChangedEventArgs e)
    {
        // Searching refilters only when no draft is unsaved, and it keeps the current entry
        // selected by Id.
        if (CanChangeEntrySelection && !HasUnsavedEntry()) RefreshEntries(CurrentEntry?.Id);
    }
    private void EntryChanged(object? sender, SelectionChangedEventArgs e) => EntrySelectionChanged(e);

    /// <summary>
    /// Records the time an entry was opened, both in memory and in the preferences.
    /// </summary>
    private void RecordEntryUse(Guid id)
    {
        var now = DateTimeOffset.UtcNow;
        entryUse[id] = now;
        // Only one entry is added per call, so removing the single oldest timestamp restores the
        // limit. Reopening a known entry updates its time without growing the map.
        if (entryUse.Count > DesktopPreferences.EntryUseLimit) entryUse.Remove(entryUse.MinBy(item => item.Value).Key);
        preferences.RememberEntryUse(id, now);
    }

    private void ShowEntry(Vault.Core.Entry? entry)
    {
        // Only changing which entry is shown resets the sub-page to Felder. If the page is
        // merely refreshed (SelectionChanged refires on a filter change), the selection is
        // still the same entry and the page the user is on is kept.
        if (entry?.Id != displayedEntryId)
            EntryTabs.SelectedIndex = entry?.TemplateId == "secure-note" ? 1 : 0;
        displayedEntryId = entry?.Id;
        // A shown entry is always editable when the vault is writable; there is no separate
        // viewing step.
        editing = entry is not null && Writable;
        editedEntry = editing ? entry : null;
        PopulateEntry(entry);
        EntryDetail.IsVisible = EntryActions.IsVisible = entry is not null;
        ShowFavoriteBoard(entry is null && CurrentCategory.View == EntryView.Favorites);
        EmptyEntry.IsVisible = entry is null;
        UpdateCommandState();
    }
    private void PopulateEntry(Vault.Core.Entry? entry, Vault.Core.EntryTemplate? selectedTemplate = null)
    {
        // A shown entry resolves its own template. Without an entry, the template passed for a new
        // entry is used.
        var template = entry is null ? selectedTemplate : Vault.Core.EntryTemplates.Resolve(entry, data.CustomTemplates);
        newEntryTemplate = selectedTemplate;
        var entryFields = entry?.AdditionalFields ?? ImmutableArray<Vault.Core.EntryField>.Empty;
        // A default ImmutableArray throws when enumerated, so it is replaced with an empty one.
        draftAdditionalFields = entryFields.IsDefault ? ImmutableArray<Vault.Core.EntryField>.Empty : entryFields;
        draftRemovedFieldIds = entry?.RemovedFields ?? [];
        // refreshing suppresses draft-change handling while fields are filled, and finally resets
        // it even if a step throws.
        refreshing = true;
        try
        {
            EntryHeading.Text = entry?.Title ?? "";
            EntryTypeLabel.Text = template?.Name ?? "";
            EntryTitle.Text = entry?.Title ?? "";
            EntryFavoriteInput.IsChecked = entry?.IsFavorite ?? false;
            FavoriteMark.Text = entry?.IsFavorite == true ? "★ Favorit" : "";
            EntryCategory.SelectedItem = entry is null ? null : EntryCategory.Items.OfType<CategoryOption>()
                .FirstOrDefault(category => category.Id == entry.CategoryId);
            EntryNotes.Text = entry?.Notes ?? "";
            EntryFields.Show(template, entry?.Fields);
            PopulateEntryImages(entry);
            PopulateEntryAttachments(entry);
        }
        finally { refreshing = false; }
    }
    private void UpdateCommandState()
    {
        var hasUnsaved = HasUnsavedEntry();
        UpdateMenuState(hasUnsaved);
        // Unlock the form fields once a vault is open.
        if (cipher is null) return;
        CategoryList.IsEnabled = EntryList.IsEnabled = true;
        // The plain heading is visible when not editing or for a new entry, where editedEntry is
        // null.
        EntryHeading.IsVisible = !editing || editedEntry is null;
        FavoriteMark.IsVisible = !editing && CurrentEntry is not null;
        EntryDraftTitle.IsVisible = editing;
        BackToFavorites.IsVisible = CurrentCategory.View == EntryView.Favorites;
        SaveEntry.IsVisible = CancelEntry.IsVisible = editing;
        // Removal is offered only for a saved entry, never for a new draft.
        RemoveEntry.IsVisible = Writable && editedEntry is not null;
        EntryTitle.IsReadOnly = EntryNotes.IsReadOnly = !editing;
        EntryFields.SetEditing(editing);
        AddFieldButton.IsVisible = editing && Writable;
        UpdateEntryImageActions();
        UpdateEntryAttachmentActions();
        EntryCategory.IsEnabled = editing;
        UpdateDraftCommands(hasUnsaved);
    }
    /// <summary>
    /// Saving and discarding are offered only while the draft differs from the saved entry.
    /// </summary>
    private void UpdateDraftCommands(bool hasUnsaved) => SaveEntry.IsEnabled = CancelEntry.IsEnabled = hasUnsaved;

    private void EntryDraftChanged()
    {
        if (!ready || refreshing || cipher is null) return;
        var hasUnsaved = HasUnsavedEntry();
        UpdateDraftCommands(hasUnsaved);
        UpdateMenuState(hasUnsaved);
    }
    /// <summary>
    /// Callers that have already computed the unsaved state pass it in to avoid evaluating it
    /// twice.
    /// </summary>
    private void UpdateMenuState(bool? hasUnsavedEntry = null)
    {
        var templateEditorOpen = templateEditor is not null;
        OpenMenu.IsEnabled = CreateMenu.IsEnabled = !busy && cipher is null && !templateEditorOpen;
        LockMenu.IsEnabled = !busy && cipher is not null;
        var hasUnsaved = hasUnsavedEntry ?? HasUnsavedEntry();
        ExportMenu.IsEnabled = !busy && cipher is not null && !hasUnsaved && !templateEditorOpen && !data.Entries.IsEmpty;
        QuickAccessMenu.IsEnabled = PasswordCheckMenu.IsEnabled = BackupsMenu.IsEnabled = TrashMenu.IsEnabled =
            !busy && cipher is not null && !hasUnsaved && !templateEditorOpen;
        // Import needs everything the trash menu needs, plus a writable vault.
        ImportMenu.IsEnabled = TrashMenu.IsEnabled && Writable;
        EntryHistoryMenu.IsEnabled = TrashMenu.IsEnabled && CurrentEntry is not null;
        NewEntryMenu.IsEnabled = !busy && cipher is not null && Writable && !hasUnsaved && !templateEditorOpen;
        TemplatesMenu.IsEnabled = SettingsMenu.IsEnabled = !busy && !hasUnsaved;
        ChangePasswordMenu.IsEnabled = !busy && !hasUnsaved && Writable;
        // A key file can be added only when the vault has no active key file.
        AddKeyFileMenu.IsEnabled = ChangePasswordMenu.IsEnabled && activeKeyFilePath is null;
        ForgetHelloMenu.IsEnabled = !busy && !hasUnsaved && store is not null
            && HelloEnrollment(store) is not null;
    }
    /// <summary>
    /// Starts a draft for a new entry from the template. A null editedEntry marks the draft as new.
    /// </summary>
    private void BeginNewEntry(Vault.Core.EntryTemplate template)
    {
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry()) return;
        editedEntry = null;
        PopulateEntry(null, template);
        // Preselect the category that is currently being viewed.
        EntryCategory.SelectedItem = EntryCategory.Items.OfType<CategoryOption>()
            .FirstOrDefault(category => category.Id == CurrentCategory.Id);
        // A new entry started from the favorites view begins as a favorite.
        EntryFavoriteInput.IsChecked = CurrentCategory.View == EntryView.Favorites;
        EntryTabs.SelectedIndex = template.Id == "secure-note" ? 1 : 0;
        EntryHeading.Text = "Neuer Eintrag";
        editing = true;
        EmptyEntry.IsVisible = false;
        ShowFavoriteBoard(false);
        EntryDetail.IsVisible = EntryActions.IsVisible = true;
        UpdateCommandState();
        EntryTitle.Focus();
    }

    private void CancelEntryClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without changes there is nothing to discard. Otherwise the selected entry is shown
        // again, which replaces the draft.
        if (!HasUnsavedEntry()) return;
        ShowEntry(CurrentEntry); Status("Änderungen verworfen.", false);
    }
    private async void SaveEntryClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await RunAsync(SaveEntryAsync);
    private async void RemoveEntryClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentEntry is { } entry) await RemoveEntryAsync(entry);
    }

    private async Task RemoveEntryAsync(Vault.Core.Entry entry)
    {
        // The entry must still belong to the current data; AskAsync returns null when the dialog
        // is canceled.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry() || !data.Entries.Contains(entry)) return;
        if (await AskAsync("In den Papierkorb verschieben", "„" + entry.Title + "“ kann aus dem Papierkorb wiederhergestellt werden.", "Verschieben") is null) return;
        await RunAsync(() => DeleteEntryAsync(entry));
    }
    /// <summary>
    /// The returned task is discarded; EditCategoryAsync checks its preconditions itself.
    /// </summary>
    private void AddCategoryClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => EditCategoryAsync();
    private void RenameCategoryClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var category = data.Categories.FirstOrDefault(category => category.Id == CurrentCategory.Id);
        if (category is not null) EditCategoryAsync(category);
    }
    /// <summary>
    /// A null category adds a new one; otherwise the given category is renamed, with its current
    /// name prefilled.
    /// </summary>
    private async Task EditCategoryAsync(Vault.Core.Category? existing = null)
    {
        // && binds tighter than ||, so the membership check applies only when an existing category
        // is given.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry() || existing is not null && !data.Categories.Contains(existing)) return;
        var name = await AskAsync(existing is null ? "Kategorie hinzufügen" : "Kategorie umbenennen", "Kategoriename", "Speichern", existing?.Name ?? "");
        if (name is null) return;
        await RunAsync(() => SaveCategoryAsync(existing, name));
    }
}
