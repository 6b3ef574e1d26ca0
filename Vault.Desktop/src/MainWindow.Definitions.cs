/*
 * Holds the shared definitions for the main window: file picker filters, entry field kinds with
 * their German labels, and the fixed category views. It also has small helpers that tell saved
 * attachments from pending ones, and one-line event handlers that pass editor changes to
 * EntryDraftChanged and editor input to MarkActive. On first open it runs the startup update check
 * before anything else, and on close it stops the timer and listener and disposes the cipher.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pairs each entry field kind with the German label shown to the user.
    /// </summary>
    internal static readonly (EntryFieldKind Kind, string Label)[] EntryFieldTypes =
    [
        (EntryFieldKind.Text, "Text"),
        (EntryFieldKind.Password, "Passwort"),
        (EntryFieldKind.Url, "Webadresse"),
        (EntryFieldKind.Email, "E-Mail"),
        (EntryFieldKind.Memo, "Memo"),
        (EntryFieldKind.Number, "Zahl"),
        (EntryFieldKind.Phone, "Telefonnummer")
    ];
    internal static readonly FilePickerFileType VaultFileType = new("Samabhash-Tresor") { Patterns = ["*.pvault"] };
    internal static readonly FilePickerFileType KeyFileType = new("Samabhash-Schlüsseldatei") { Patterns = ["*.pvkey"] };
    /// <summary>
    /// Reuses the platform's built-in any-file patterns, Apple type identifiers and MIME types
    /// under a German display name.
    /// </summary>
    private static readonly FilePickerFileType AllFiles = new("Alle Dateien")
    {
        Patterns = FilePickerFileTypes.All.Patterns,
        AppleUniformTypeIdentifiers = FilePickerFileTypes.All.AppleUniformTypeIdentifiers,
        MimeTypes = FilePickerFileTypes.All.MimeTypes
    };

    private static readonly CategoryOption Favorites = new(null, "Favoriten", EntryView.Favorites);
    private static readonly CategoryOption Recent = new(null, "Zuletzt verwendet", EntryView.Recent);
    private static readonly CategoryOption AllCategories = new(null, "Alle Einträge", EntryView.All);
    private static readonly CategoryOption[] QuickViews = [Favorites, Recent, AllCategories];
    private static readonly CategoryOption NoCategory = new(null, "Ohne Kategorie", EntryView.Category);
    private static readonly FilePickerFileType ImageFileType = new("PNG-, JPEG- und WebP-Bilder")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"]
    };
    /// <summary>
    /// Pending means the image is not in data.Images yet. A null Images dictionary makes the
    /// comparison null, and null != true counts as pending.
    /// </summary>
    private bool IsPendingImage(EntryImageAttachment item) => data.Images?.ContainsKey(item.Id) != true;
    private static readonly FilePickerFileType CsvFileType = new("CSV-Datei")
    {
        Patterns = ["*.csv", "*.tsv"]
    };

    private async Task PickStorageFileAsync()
    {
        var current = LocalPath.Text;
        // A previous directory is taken only from a fully qualified path, so an empty or relative
        // path leaves it null.
        var previousDirectory = current is { Length: > 0 } && Path.IsPathFullyQualified(current)
            ? Path.GetDirectoryName(current)
            : null;
        // The existence check runs off the UI thread. Directory.Exists returns false for null, so
        // a missing start folder stays null.
        var directory = await Task.Run(() => Directory.Exists(previousDirectory)) ? previousDirectory : null;
        var path = await PickAsync(VaultFileType, "tresor.pvault", Creating, directory);
        if (path is not null) LocalPath.Text = path;
    }

    /// <summary>
    /// Compares only Id. The quick views and NoCategory are all built with a null Id, so this check
    /// does not tell them apart from one another.
    /// </summary>
    private bool SameCategory(CategoryOption category) => category.Id == CurrentCategory.Id;

    private bool IsPendingAttachment(EntryFileAttachment item) => data.Attachments?.ContainsKey(item.Id) != true;

    private Task<bool> CopyPlainTextAsync(string text) => CopyTextAsync(text, null);

    private void CopyPlainText(string value) => CopyTextAsync(value, null);

    private Task ShowPasswordGeneratorHelpAsync() => ShowHelpAsync(HelpTopic.PasswordGenerator);

    private void OnEntryTextChanged(object? sender, TextChangedEventArgs e) => EntryDraftChanged();

    private void OnEntryFieldTextChanged(object? sender, TextChangedEventArgs e) => EntryDraftChanged();

    private void OnEntrySelectionChanged(object? sender, SelectionChangedEventArgs e) => EntryDraftChanged();

    private void OnEntryOptionChanged(object? sender, RoutedEventArgs e) => EntryDraftChanged();

    private void TrackEditorInteraction(object? sender, PointerPressedEventArgs e) => MarkActive();

    private void TrackEditorWheel(object? sender, PointerWheelEventArgs e) => MarkActive();

    private void TrackEditorKey(object? sender, KeyEventArgs e) => MarkActive();

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Makes the startup sequence run only once, even if Opened fires again.
        if (windowOpened) return;
        windowOpened = true;
        // The vault is auto-opened and the drive connection restored only when the startup check
        // returns true, and the vault is opened first.
        if (await CheckForUpdatesAtStartupAsync())
        {
            await TryAutoOpenVaultAsync();
            await RestoreProtonDriveConnectionAsync();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        timer.Stop();
        StopBrowserListener();
        cipher?.Dispose();
    }
}
