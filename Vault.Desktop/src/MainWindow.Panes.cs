/*
 * Drives the vault window's side panes: the favorites board, the image attachments of the entry
 * draft, CSV import, the on-screen keyboard, key-file lookup on the access page, the
 * master-password generator and meter, the startup view choice and the pane column widths. Most
 * handlers first check the shared window state (busy, editing, cipher, dialog, Writable) and
 * return early when an action is not allowed. Key-file lookup shares keyFileLookup,
 * suggestedKeyFilePath and keyFileSuggestionCleared with ResolveKeyFileAsync. A path that is only
 * suggested is handled differently from one the user picked. Image attachments live in entryImages
 * as part of the draft until the entry itself is saved.
 */
namespace Vault.Desktop;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using Vault.Core;
using SkiaSharp;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the board from the given entries, giving each card its resolved template and wiring
    /// its events back to window methods. The delete handler looks the id up again among current
    /// favorites when it fires, so a card whose entry was removed or unfavorited in the meantime
    /// does nothing.
    /// </summary>
    private void PopulateFavoriteCards(IReadOnlyList<Entry> entries)
    {
        // Clearing first keeps repeated calls from stacking duplicate cards.
        FavoriteBoard.ClearCards();
        foreach (Entry entry in entries)
        {
            var template = EntryTemplates.Resolve(entry, data.CustomTemplates);
            // SaveFavoriteAppearanceAsync is the callback the card uses to persist moves and
            // appearance changes; a null result means the change was not saved.
            var card = new FavoriteCard(entry, template, Writable, SaveFavoriteAppearanceAsync);
            card.OpenRequested += OpenFavoriteCard;
            card.DeleteRequested += async id =>
            {
                if (data.Entries.FirstOrDefault(item => item.Id == id && item.IsFavorite) is { } current)
                    await RemoveEntryAsync(current);
            };
            card.CopyRequested += (id, value) => CopyTextAsync(value, id);
            card.WebLinkRequested += OpenWebLink;
            FavoriteBoard.Children.Add(card);
        }
    }
    /// <summary>
    /// Takes 18 off the viewer width and clamps at 1, so the layout width stays positive: 500 gives
    /// 482, and 10 gives 1.
    /// </summary>
    private void FavoriteScrollSizeChanged(object? sender, SizeChangedEventArgs e)
        => FavoriteBoard.LayoutWidth = Math.Max(1, e.NewSize.Width - 18);

    private void ShowFavoriteBoard(bool visible)
    {
        // The board stays hidden while the template editor is open, whatever the caller asks. The
        // entries pane, its grip and the entry view are shown exactly when the board is hidden.
        visible &= templateEditor is null;
        FavoritesOverview.IsVisible = visible;
        EntriesPane.IsVisible = EntriesWidthGrip.IsVisible = EntryViewPanel.IsVisible = !visible;
    }

    private void OpenFavoriteCard(Guid id)
    {
        // Acts only in the favorites view of an unlocked vault that is not busy or editing. It
        // records the use, then refreshes with that entry selected.
        if (busy || cipher is null || editing || CurrentCategory.View != EntryView.Favorites) return;
        RecordEntryUse(id);
        RefreshEntries(id);
        EntryTabs.Focus();
    }

    private async void CategoryTapped(object? sender, TappedEventArgs e)
    {
        // Only mouse taps count here.
        if (busy || cipher is null || editing || e.Pointer.Type != PointerType.Mouse)
            return;
        // Walks from the tapped control up through its parents to find the list item that carries
        // a category.
        for (Control? item = e.Source as Control; item is not null; item = item.Parent as Control)
            if (item is ListBoxItem { DataContext: CategoryOption category })
                await ReshowCategoryAsync(category);
    }

    /// <summary>
    /// A tap on the category already selected raises no selection change, so the view is shown
    /// afresh here, without a selected entry, once a pending draft is resolved.
    /// </summary>
    private async Task ReshowCategoryAsync(CategoryOption category)
    {
        // Acts only when the tapped category is the current one in the same view and the selection
        // may change. The draft must be resolved first. cipher is checked after that await because
        // the vault may have been locked while the draft prompt was open.
        if (!SameCategory(category) || category.View != CurrentCategory.View || !CanChangeEntrySelection ||
            !await ResolveEntryDraftAsync() || cipher is null)
            return;
        RefreshLists(category, null);
    }
    private async void BackToFavoritesClicked(object? sender, RoutedEventArgs e)
    {
        await BackToFavoritesAsync();
    }

    private async Task BackToFavoritesAsync()
    {
        await ShowFavoritesAsync();
    }

    /// <summary>
    /// Returns the stored appearance, or null when the request is rejected, the favorite is gone or
    /// the save does not complete.
    /// </summary>
    private async Task<FavoriteCardAppearance?> SaveFavoriteAppearanceAsync(Guid id, FavoriteCardAppearance appearance)
    {
        if (busy || !Writable || editing || CurrentCategory.View != EntryView.Favorites || !appearance.IsValid()) return null;
        var target = data.Entries.FirstOrDefault(item => item.Id == id && item.IsFavorite);
        if (target is null) return null;
        FavoriteCardAppearance? saved = null;
        await RunAsync(async () =>
        {
            // Only a changed position raises the card; edits that keep the position keep their
            // layer.
            if (appearance.Position is { } position && position != target.FavoriteAppearance?.Position)
            {
                // Entries without an appearance or position count as layer 0. With layers 3 and 7
                // the moved card gets layer 8.
                long front = data.Entries.Max(item => item.FavoriteAppearance?.Position?.Layer ?? 0);
                // The ordering counter must remain within its integer range.
                appearance = appearance with
                {
                    Position = position with { Layer = Math.Min(front, long.MaxValue - 1) + 1 },
                };
            }
            // The clamp keeps the counter from overflowing: when front is long.MaxValue, Min gives
            // MaxValue - 1, and adding 1 yields MaxValue again.
            var updated = target with { FavoriteAppearance = appearance };
            // Replace swaps the old record for the updated one in the immutable list. saved is set
            // only after SaveAsync returns, so a save that does not finish leaves the result null.
            await SaveAsync(data with { Entries = data.Entries.Replace(target, updated) });
            saved = appearance;
        });
        return saved;
    }

    /// <summary>
    /// Chooses the topic from what is visible, in priority order: template editor, then access page
    /// (cloud, create or open), then favorites board, then entry detail. Tab index 2 or 3 maps to
    /// the attachments topic.
    /// </summary>
    private HelpTopic CurrentHelpTopic()
    {
        if (templateEditor is not null) return HelpTopic.Templates;
        if (AccessPage.IsVisible)
        {
            if (UsingDirectCloud || UsingServer) return HelpTopic.Cloud;
            return Creating ? HelpTopic.CreateVault : HelpTopic.OpenVault;
        }
        if (FavoritesOverview.IsVisible) return HelpTopic.Favorites;
        return EntryDetail.IsVisible && EntryTabs.SelectedIndex is 2 or 3
            ? HelpTopic.Attachments
            : HelpTopic.Entries;
    }

    private void HelpClicked(object? sender, RoutedEventArgs e) => ShowContextHelp();
    private void ShowContextHelp() => _ = ShowHelpAsync(CurrentHelpTopic());
    /// <summary>
    /// While another dialog is open or a startup update is pending, no help window opens and a
    /// completed task is returned.
    /// </summary>
    private Task ShowHelpAsync(HelpTopic topic)
        => dialog is not null || startupUpdatePending
            ? Task.CompletedTask
            : this.ShowModalAsync<object>(new HelpWindow(topic), null);

    /// <summary>
    /// Catches F1 with no modifiers in the bubble phase. It is not raised for events a control
    /// already handled, so controls that use F1 themselves keep it.
    /// </summary>
    private static void AddHelpShortcut(Window owner, Action openHelp)
        => owner.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e is not null && e.Key is Key.F1 && e.KeyModifiers is KeyModifiers.None)
            {
                // Marking the event handled stops it bubbling further once help opens.
                e.Handled = true;
                openHelp();
            }
        }, RoutingStrategies.Bubble, false);

    private void PopulateEntryImages(Entry? entry)
    {
        // A null entry clears the list. Otherwise each attached image id is looked up in
        // data.Images to build the draft list.
        entryImages = entry is null
            ? ImmutableArray<EntryImageAttachment>.Empty
            : [.. entry.AttachedImages.Select(id => new EntryImageAttachment(id, data.Images[id]))];
        RefreshEntryImages();
    }

    private void RefreshEntryImages(Guid? selected = null)
    {
        EntryImages.ItemsSource = entryImages;
        EntryImages.IsVisible = !entryImages.IsEmpty;
        NoEntryImages.IsVisible = entryImages.IsEmpty;
        // Keeps the requested image selected if it is still present, otherwise the first; with an
        // empty list the selection is null.
        EntryImages.SelectedItem = entryImages.FirstOrDefault(image => image.Id == selected) ?? entryImages.FirstOrDefault();
        UpdateEntryImageActions();
        // Tells the draft tracking that the image list may have changed.
        EntryDraftChanged();
    }

    private void UpdateEntryImageActions()
    {
        bool selected = EntryImages.SelectedItem is EntryImageAttachment;
        // Import, format info and remove are offered only while editing. Show and export appear
        // whenever images exist, and each needs a selection to be enabled.
        ImportEntryImage.IsVisible = EntryImageFormats.IsVisible = RemoveEntryImage.IsVisible = editing;
        ShowEntryImage.IsVisible = !entryImages.IsEmpty;
        ExportEntryImage.IsVisible = !entryImages.IsEmpty;
        ExportEntryImage.IsEnabled = selected;
        RemoveEntryImage.IsEnabled = ShowEntryImage.IsEnabled = selected;
        UpdateBatchExportActions();
    }

    private void EntryImageSelectionChanged(object? sender, SelectionChangedEventArgs e)
        => UpdateEntryImageActions();

    private async void ImportEntryImageClicked(object? sender, RoutedEventArgs e)
    {
        // Importing needs an open draft, a writable vault and no other dialog.
        if (!editing || !Writable || dialog is not null) return;
        await RunAsync(async () =>
        {
            if (await PickAsync(ImageFileType, "Bild importieren") is string path)
                await AddImageToDraftAsync(path);
        });
    }

    private async Task AddImageToDraftAsync(string path)
    {
        // Reading and validation run on the thread pool to keep the UI responsive.
        var image = await Task.Run(() => ReadEntryImageAsync(path));
        // Each import gets a fresh id and becomes the selection. It goes into the draft list only;
        // nothing is written to the vault here.
        var attachment = new EntryImageAttachment(Guid.NewGuid(), image);
        entryImages = entryImages.Add(attachment);
        RefreshEntryImages(attachment.Id);
        Status("Bild zum Entwurf hinzugefügt. Speichere den Eintrag, um es verschlüsselt abzulegen.");
    }

    private async Task<VaultImage> ReadEntryImageAsync(string path)
    {
        var memory = await ReadAttachmentAsync(path);
        var image = new VaultImage(Path.GetFileName(path), memory);
        EntryImageDecoder.Validate(image);
        return image;
    }

    private void ShowEntryImageClicked(object? sender, RoutedEventArgs e) => PreviewSelectedImageAttachment();

    /// <summary>
    /// Removes the selected image from the draft only; the refresh then selects the first remaining
    /// image.
    /// </summary>
    private void RemoveEntryImageClicked(object? sender, RoutedEventArgs e)
    {
        if (!editing || EntryImages.SelectedItem is not EntryImageAttachment attachment) return;
        entryImages = entryImages.Remove(attachment);
        RefreshEntryImages();
    }

    /// <summary>
    /// Runs in two busy phases: first reading and parsing the file, then saving. The mapping dialog
    /// sits between them, outside RunAsync.
    /// </summary>
    private async void ImportClicked(object? sender, RoutedEventArgs e)
    {
        if (!CanOpenVaultTool || !Writable) return;
        CsvTable? table = null;
        await RunAsync(async () =>
        {
            if (await PickAsync(CsvFileType, "passwoerter.csv") is not { } path) return;
            byte[] csv = (await new FileVaultStore(path).ReadAsync()).Bytes;
            table = await Task.Run(() => VaultCsvImport.Read(csv));
        });
        // Writable is checked again because it can change while the file is read. A cancelled
        // mapping dialog ends the import.
        if (table is null || !Writable || await ShowImportMappingAsync(table!) is not { } choice) return;
        await RunAsync(async () =>
        {
            // An empty mapping result saves nothing. Otherwise the rows are appended and the first
            // imported entry is opened.
            if (choice.Length == 0) return;
            await SaveAsync(data with { Entries = data.Entries.AddRange(choice) });
            OpenVaultEntry(choice[0].Id);
        });
    }

    private void RememberKeyboardTarget(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        // Only a weak reference to the last focused text box is kept, so the window does not keep
        // a removed control alive.
        if (e.Source is TextBox textBox) keyboardTarget = new(textBox);
    }

    private void HeaderKeyboardClicked(object? sender, RoutedEventArgs e)
    {
        if (busy || dialog is not null || closePending) return;
        // The keyboard opens only for a remembered box that still exists, is writable, enabled and
        // visible, and belongs to this window. Otherwise a status hint is shown.
        if (keyboardTarget?.TryGetTarget(out var target) is true && !target.IsReadOnly &&
            target.IsEffectivelyEnabled && target.IsEffectivelyVisible && TopLevel.GetTopLevel(target) == this)
        {
            VirtualKeyboard.Show(target, HeaderKeyboard, this);
        }
        else Status("Wähle zuerst ein beschreibbares Eingabefeld für die Bildschirmtastatur.");
    }

    private void ResetKeyFileSuggestion()
    {
        // Bumping the counter makes any lookup still in flight see a mismatch and drop its result.
        keyFileLookup++;
        keyFileSuggestionCleared = false;
        // The field is cleared only if it still holds the old suggestion, so a path the user typed
        // stays.
        if (suggestedKeyFilePath is { } suggested && suggested == KeyPathInput.Text)
            KeyPathInput.Text = "";
        suggestedKeyFilePath = null;
    }

    private void SetKeyFileSuggestion(string path)
    {
        // Marking the path as suggested lets ResolveKeyFileAsync tell it apart from a path the
        // user picked.
        suggestedKeyFilePath = path;
        KeyPathInput.Text = path;
        keyFileSuggestionCleared = false;
    }

    private void SelectKeyFile(string path)
    {
        keyFileSuggestionCleared = false;
        // Clearing the suggestion makes this path count as an explicit selection when the vault is
        // opened.
        suggestedKeyFilePath = null;
        KeyPathInput.Text = path;
    }

    private void LocalVaultPathChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Reacts only to text edits after setup, while the access page is shown and no vault is
        // unlocked.
        if (e.Property != TextBox.TextProperty || !ready || !AccessPage.IsVisible || cipher is not null) return;
        RefreshKeyFileSuggestion();
    }

    private async void RefreshKeyFileSuggestion()
    {
        ResetKeyFileSuggestion();
        // Looks for a hint only for a local, fully qualified vault path when opening rather than
        // creating, and only while the key field is empty.
        if (startupUpdatePending || Creating || UsingServer || UsingDirectCloud ||
            LocalPath.Text is not { Length: > 0 } path || !Path.IsPathFullyQualified(path) ||
            !string.IsNullOrEmpty(KeyPathInput.Text)) return;
        int lookup = keyFileLookup;
        try
        {
            // The 150 ms delay debounces typing. The counter and cipher are checked again after
            // every await, so a newer edit or an unlock discards this result.
            await Task.Delay(150);
            if (lookup != keyFileLookup || cipher is not null) return;
            var hint = await VaultCipher.ReadKeyFileHintAsync(path);
            if (lookup != keyFileLookup || cipher is not null ||
                !string.IsNullOrEmpty(KeyPathInput.Text) || hint is null) return;
            // A path remembered for the hint's identity is preferred over the location stored in
            // the hint.
            if ((preferences.GetKnownKeyFilePath(hint.Identity) ?? AvailablePathHint(hint.Location)) is { } suggestion)
                SetKeyFileSuggestion(suggestion);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    /// <summary>
    /// Accepts only fully qualified paths, and on Windows rejects device paths beginning with \\.\
    /// or \\?\; anything else yields null.
    /// </summary>
    private static string? AvailablePathHint(string? path)
        => path is not null && Path.IsPathFullyQualified(path) &&
            (!OperatingSystem.IsWindows() || (!path.StartsWith(@"\\.\", StringComparison.Ordinal) &&
                !path.StartsWith(@"\\?\", StringComparison.Ordinal))) ? path : null;

    /// <summary>
    /// The order of checks decides which path wins. A selection equal to the current suggestion is
    /// not explicit. A vault without a hint rejects an explicit selection and otherwise needs no
    /// key file. An explicit selection wins next. A cleared suggestion then forces the user to
    /// choose. A remembered path is used without asking. The hint's stored location needs the
    /// user's confirmation.
    /// </summary>
    private async Task<string?> ResolveKeyFileAsync(byte[] encrypted, string? selected)
    {
        var hint = VaultCipher.ReadKeyFileHint(encrypted, encrypted.Length);
        bool explicitSelection = selected is not null && selected != suggestedKeyFilePath;
        if (hint is null)
        {
            if (explicitSelection)
                throw new ArgumentException("Dieser Tresor verwendet keine Schlüsseldatei. Entferne die Auswahl und öffne ihn erneut.");
            return null;
        }
        // Only explicit and confirmed hint paths are made absolute; a remembered path is returned
        // as stored.
        if (explicitSelection) return Path.GetFullPath(selected!);
        if (keyFileSuggestionCleared)
            throw new ArgumentException("Wähle die Schlüsseldatei für diesen Tresor aus.");
        if (preferences.GetKnownKeyFilePath(hint.Identity) is { } known)
        {
            SetKeyFileSuggestion(known);
            return known;
        }
        if (AvailablePathHint(hint.Location) is not { } path)
            throw new ArgumentException("Wähle die Schlüsseldatei für diesen Tresor aus.");
        SetKeyFileSuggestion(path);
        if (!await ConfirmKeyFileHintAsync(path))
            throw new ArgumentException("Wähle die Schlüsseldatei selbst aus oder bestätige den gespeicherten Pfad.");
        return Path.GetFullPath(path);
    }

    private Task<bool> ConfirmKeyFileHintAsync(string path)
        => AuthorizeUnverifiedKeyFilePathAsync(path);

    /// <summary>
    /// Remembers the path under the unlocked vault's backup identity and shows it as a suggestion,
    /// so a later resolve treats it as not explicit. A vault without a key file empties the field.
    /// </summary>
    private void RememberActiveKeyFile(VaultCipher unlocked, string? path)
    {
        activeKeyFilePath = path;
        if (path is null)
        {
            KeyPathInput.Text = "";
            suggestedKeyFilePath = null;
            return;
        }
        preferences.RememberKeyFilePath(unlocked.BackupIdentity, path);
        SetKeyFileSuggestion(path);
    }

    private bool UsingGeneratedPassword => Creating && GeneratePasswordMode.IsChecked == true;

    private void UpdateMasterPasswordControls()
    {
        bool generated = UsingGeneratedPassword;
        PasswordSource.IsVisible = PasswordMeter.IsVisible = Creating;
        // A generated password is read-only and needs no confirmation field; the meter and source
        // choice exist only when creating.
        ConfirmFields.IsVisible = Creating && !generated;
        GeneratorActions.IsVisible = MasterPassword.IsReadOnly = generated;
        UpdatePasswordMeter();
    }

    private void ResetMasterPassword()
    {
        ManualPasswordMode.IsChecked = true;
        ResetPasswordInputs();
    }

    private void ResetPasswordInputs()
    {
        MasterPasswordEye.IsChecked = ConfirmPasswordEye.IsChecked = false;
        MasterPassword.Text = ConfirmPassword.Text = "";
    }

    private void PasswordSourceChanged(object? sender, RoutedEventArgs e)
    {
        // Switching the source clears both inputs and, in generated mode, fills in a fresh
        // password.
        if (!ready || !Creating || !AccessPage.IsVisible) return;
        ResetPasswordInputs();
        if (UsingGeneratedPassword) MasterPassword.Text = MasterPasswords.Generate();
        UpdateMasterPasswordControls();
    }

    private void RegenerateClicked(object? sender, RoutedEventArgs e)
    {
        MasterPasswordEye.IsChecked = false;
        MasterPassword.Text = MasterPasswords.Generate();
    }

    private void CopyGeneratedClicked(object? sender, RoutedEventArgs e)
    {
        if (UsingGeneratedPassword && MasterPassword.Text is { Length: > 0 } password)
            _ = CopyTextAsync(password);
    }

    private void MasterPasswordChanged(object? sender, TextChangedEventArgs e)
    {
        if (ready && Creating) UpdatePasswordMeter();
    }

    private void UpdatePasswordMeter()
    {
        if (!Creating) return;
        // A non-empty generated password is rated strong without estimating. The segments light
        // cumulatively: medium lights the weak and medium segments.
        var strength = UsingGeneratedPassword && MasterPassword.Text is { Length: > 0 }
            ? PasswordStrength.Strong
            : MasterPasswords.EstimateStrength(MasterPassword.Text ?? "");
        WeakSegment.Classes.Set("weak", strength >= PasswordStrength.Weak);
        MediumSegment.Classes.Set("medium", strength >= PasswordStrength.Medium);
        StrongSegment.Classes.Set("strong", strength >= PasswordStrength.Strong);
        PasswordStrengthLabel.Text = strength switch
        {
            PasswordStrength.Weak => "Schwaches Passwort",
            PasswordStrength.Medium => "Mittleres Passwort",
            PasswordStrength.Strong => "Starkes Passwort",
            _ => "Passwortstärke",
        };
    }

    /// <summary>
    /// Maps the stored key to a view. A "D"-format Guid becomes a category option with an empty
    /// name, and any other value, including "all", falls back to all categories.
    /// </summary>
    private CategoryOption StartupCategory()
    {
        string startup = preferences.GetStartupView();
        if (startup == "favorites") return Favorites;
        if (startup == "recent") return Recent;
        if (startup == "uncategorized") return NoCategory;
        return Guid.TryParseExact(startup, "D", out var id)
            ? new CategoryOption(id, "", EntryView.Category)
            : AllCategories;
    }

    private IReadOnlyList<SettingsWindow.StartupViewChoice> StartupViewChoices()
    {
        var choices = new List<SettingsWindow.StartupViewChoice>
        {
            new("favorites", Favorites.Name),
            new("recent", Recent.Name),
            new("all", AllCategories.Name),
            new("uncategorized", NoCategory.Name),
        };
        // Categories with an id are added after the four fixed choices, keyed by their "D" Guid
        // text.
        choices.AddRange(VaultCategories().Where(category => category.View == EntryView.Category && category.Id is not null)
            .Select(category => new SettingsWindow.StartupViewChoice(category.Id!.Value.ToString("D"), category.Name)));
        string saved = preferences.GetStartupView();
        // A saved category that no longer exists keeps its own choice, so the setting still shows
        // in the list.
        if (Guid.TryParseExact(saved, "D", out _) && choices.All(choice => choice.Key != saved))
            choices.Add(new(saved, "Gespeicherte Kategorie"));
        return choices;
    }

    private ColumnDefinition CategoriesColumn => VaultPage.ColumnDefinitions[0];
    private ColumnDefinition EntriesColumn => VaultPage.ColumnDefinitions[2];

    private void RestorePaneLayout(DesktopPreferences.WindowLayout layout)
    {
        // Widths outside the range from the minimum to 32768 use the fallback; a stored category
        // width of 0, for example, becomes 210.
        expandedCategoryWidth = ValidWidth(layout.CategoryWidth, MinimumCategoryWidth, 210);
        EntriesColumn.Width = new GridLength(ValidWidth(layout.EntriesWidth, EntriesColumn.MinWidth, 250));
        SetCategoriesCollapsed(layout.CategoriesCollapsed);
    }

    private static double ValidWidth(double size, double minimum, double fallback)
        => size >= minimum && size <= 32768 ? size : fallback;
    /// <summary>
    /// The effective width is the set width capped by the column's current maximum.
    /// </summary>
    private static double PaneWidth(ColumnDefinition column) => Math.Min(column.Width.Value, column.MaxWidth);

    private void ToggleCategoriesClicked(object? sender, RoutedEventArgs e)
    {
        bool collapsing = CategoryPane.IsVisible;
        // The current width is saved before collapsing so that expanding restores it.
        if (collapsing) expandedCategoryWidth = PaneWidth(CategoriesColumn);
        SetCategoriesCollapsed(collapsing);
        (collapsing ? ExpandCategories : CollapseCategories).Focus();
    }

    private void SetCategoriesCollapsed(bool collapsed)
    {
        CategoryPane.IsVisible = CategoryWidthGrip.IsVisible = !collapsed;
        ExpandCategories.IsVisible = collapsed;
        // When collapsed, the column is pinned to CollapsedCategoryWidth as both minimum and
        // width.
        CategoriesColumn.MinWidth = collapsed ? CollapsedCategoryWidth : MinimumCategoryWidth;
        CategoriesColumn.Width = new GridLength(collapsed ? CollapsedCategoryWidth : expandedCategoryWidth);
        UpdatePaneWidthLimits(VaultPage.Bounds.Width);
    }

    private void PaneColumnChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ColumnDefinition.WidthProperty) UpdatePaneWidthLimits(VaultPage.Bounds.Width);
    }

    private void VaultPaneSizeChanged(object? sender, SizeChangedEventArgs e)
        => UpdatePaneWidthLimits(e.NewSize.Width);

    private void UpdatePaneWidthLimits(double available)
    {
        // Widths of zero or less, as before the first layout, are ignored.
        if (available <= 0) return;
        double fixedWidth = VaultPage.ColumnDefinitions[4].MinWidth +
            VaultPage.ColumnDefinitions[1].Width.Value + VaultPage.ColumnDefinitions[3].Width.Value;
        double flexibleMinimum = CategoriesColumn.MinWidth + EntriesColumn.MinWidth;
        double flexible = Math.Max(flexibleMinimum, available - fixedWidth);
        // Each pane may grow only into space the other leaves. Take available 1000, fixed 400,
        // minimums 150 and 200, and widths 300 and 250: flexible is 600, categories stays 300 and
        // entries 250, so the maximums become 350 and 300. When the window is too narrow, flexible
        // is held at the sum of the minimums.
        double categories = Math.Min(CategoriesColumn.Width.Value, flexible - EntriesColumn.MinWidth);
        double entries = Math.Min(EntriesColumn.Width.Value, flexible - categories);
        CategoriesColumn.MaxWidth = flexible - entries;
        EntriesColumn.MaxWidth = flexible - categories;
    }

    private void QuickAccessClicked(object? sender, RoutedEventArgs e) => ShowQuickAccess();
}
