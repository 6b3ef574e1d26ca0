/*
 * Handles window-level vault edits: cloud sign-out, deleting entries into the archive, and saving
 * or deleting categories. Each edit builds a new immutable data snapshot, persists it with
 * SaveAsync, then calls RefreshLists to choose the category and entry to show.
 */
using System.Collections.Immutable;
using Avalonia.Controls;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task SignOutOfCloudAsync()
    {
        // Both sessions are copied into locals before the stored login is cleared, so the
        // disconnect steps below use these references.
        var oneDrive = oneDriveSession;
        var nextcloud = nextcloudSession;
        if (UsingProtonDrive && protonDriveCli is not null)
        {
            // Limits the Proton sign-out to 20 seconds.
            using var protonCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await protonDriveCli.SignOutAsync(protonCancellation.Token);
        }
        var cleared = ForgetCloudLogin(CurrentStorage);
        CloudRememberLogin.IsChecked = false;
        UpdateCloudControls();
        var message = $"{CloudName}-Verbindung getrennt.";
        // If the Nextcloud disconnect returns false, the message tells the user to revoke access
        // in Nextcloud.
        if (UsingNextcloud && nextcloud is not null && !await nextcloud.DisconnectAsync()) message = "Nextcloud-Verbindung lokal getrennt. Du kannst den Zugriff in Nextcloud unter Geräte & Sitzungen widerrufen.";
        if (UsingOneDrive && oneDrive is not null) await DisconnectOneDriveAsync(oneDrive);
        // A failure to clear the stored login is added to the message and also flags the status as
        // an error.
        if (!cleared) message += " Die gespeicherte Anmeldung konnte nicht entfernt werden.";
        Status(message, !cleared);
    }

    private async Task DeleteEntryAsync(Entry entry)
    {
        // The removed entry goes to the front of Archive.Deleted with a UTC timestamp.
        await SaveAsync((data with { Entries = data.Entries.Remove(entry) }).WithArchive(data.Archive with { Deleted = data.Archive.Deleted.Insert(0, new ArchivedEntry(entry, DateTimeOffset.UtcNow)) }));
        // Keeps the current entry selected unless it was the deleted one.
        RefreshLists(CurrentCategory, CurrentEntry?.Id == entry.Id ? null : CurrentEntry?.Id);
    }

    private async Task SaveCategoryAsync(Category? existing, string name)
    {
        // Compares names in the current culture, ignoring case, against other categories, the
        // no-category option and quick views.
        if (data.Categories.Any(category => category.Id != existing?.Id && string.Equals(category.Name, name, StringComparison.CurrentCultureIgnoreCase)) || string.Equals(name, NoCategory.Name, StringComparison.CurrentCultureIgnoreCase) || QuickViews.Any(view => string.Equals(name, view.Name, StringComparison.CurrentCultureIgnoreCase)))
            throw new ArgumentException("Dieser Kategoriename ist bereits vergeben.");
        // Editing keeps the existing Id.
        var category = new Category(existing?.Id ?? Guid.NewGuid(), name);
        ImmutableArray<Category> categories = existing is not null ? data.Categories.Replace(existing, category) : data.Categories.Add(category);
        await SaveAsync(data with { Categories = categories });
        RefreshLists(existing is not null && CurrentCategory.Id != category.Id ? CurrentCategory : new CategoryOption(category.Id, category.Name, EntryView.Category), CurrentEntry?.Id);
    }

    private async Task DeleteCategoryAsync(Category category)
    {
        // Entries in the deleted category become uncategorized instead of being removed.
        var updatedEntries = data.Entries.Select(item => item.CategoryId == category.Id ? item with { CategoryId = null } : item);
        await SaveAsync(data with { Categories = data.Categories.Remove(category), Entries = ImmutableArray.CreateRange(updatedEntries) });
        bool wasCurrent = CurrentCategory.Id == category.Id;
        RefreshLists(wasCurrent ? NoCategory : CurrentCategory, wasCurrent ? null : CurrentEntry?.Id);
    }
}
