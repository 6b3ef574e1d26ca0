/*
 * Locks the vault by discarding all session state and returning the window to the open form, and
 * opens the settings dialog. LockAsync does nothing if the vault is already locked or busy. It
 * disposes the cipher first, then clears store, key file, revision, data and entry state before
 * resetting the UI. Clearing the clipboard comes last. OpenSettings refuses to open while busy,
 * while an entry has unsaved changes, or while another dialog is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System;
using Avalonia.Platform.Storage;
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vault.Core;
using SysEnvironment = System.Environment;

namespace Vault.Desktop;
public sealed partial class MainWindow {
    async Task LockAsync(string message) {
        if (cipher is null || busy) return;
        cipher.Dispose();
        // A null cipher is what the other handlers in this class test as "locked", so it must be
        // cleared with the dispose.
        cipher = null;
        StopBrowserListener();
        store = null;
        lastEncrypted = null;
        activeKeyFilePath = null;
        revision = null;
        data = VaultData.Empty;
        entryUse.Clear();
        displayedEntryId = null;
        editing = false;
        editedEntry = null;
        dialog?.Close();
        PopulateEntry(null);
        // The chained assignment clears all three list sources at once.
        EntryList.ItemsSource = CategoryList.ItemsSource = EntryCategory.ItemsSource = null;
        FavoriteBoard.ClearCards();
        ShowFavoriteBoard(false);
        SearchEntries.Text = "";
        VaultPage.IsVisible = LockButton.IsVisible = false;
        OpenMode.IsChecked = true;
        if (templateEditor is TemplateEditorPane panel) UpdateTemplateUsage(panel);
        PlaceTemplateEditor();
        LocationLabel.Text = "";
        ToolTip.SetTip(LocationLabel, null);
        UpdateAccessForm();
        UpdateMenuState();
        Status(message);
        ApplyPendingLaunchFile();
        if (templateEditor is null) MasterPassword.Focus();
        await ClearClipboardAsync();
    }

    async void OpenSettings() {
        if (busy || HasUnsavedEntry() || dialog is not null) return;
        var settings = new SettingsWindow();
        var screen = Screens.ScreenFromWindow(this);
        // Example: a 1920-pixel working area at scaling 1.5 gives 1280 − 32 = 1248, clamped
        // between MinWidth and the default Width, so the dialog only shrinks on small screens.
        if (screen is not null) settings.Width = Math.Clamp(screen.WorkingArea.Width / screen.Scaling - 32d, settings.MinWidth, settings.Width);
        settings.Load(
            preferences,
            ThemeSwitch.IsChecked ?? false,
            clipboardOptions,
            idleLockOptions,
            browserEnabled,
            StartupViewChoices(),
            SaveGeneralSettings);
        // Prefers the open file store's name, otherwise a saved vault address when that vault was
        // a file, otherwise null.
        var lastFile = (store as FileVaultStore)?.Name ?? (lastVault is { } saved && StorageChoice.ForSaved(saved) == StorageChoice.File ? saved.Address : null);
        // The key file path is passed only when a file store is open.
        settings.LoadAutoOpenSettings(lastFile, store is FileVaultStore ? activeKeyFilePath : null);
        await ShowModalAsync<object>(settings, HelpTopic.Settings);
    }
}
