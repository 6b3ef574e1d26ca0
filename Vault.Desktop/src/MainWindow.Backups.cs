/*
 * Restores older vault states from the main window. An archived entry can give back one password
 * field or replace the whole current entry. A chosen backup version can be copied, or one of its
 * entries recovered. OpenBackupAsync routes each backup choice: with no version it creates a
 * backup. If the unlocked cipher shares the backup key, the snapshot is decrypted and its entries
 * are listed; otherwise only a copy is offered. Each dialog returns a SnapshotChoice, where a null
 * Entry means make a copy. Each restore saves a new VaultData through SaveAsync and then opens the
 * affected entry.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task RestoreArchivedEntryAsync(Entry entry, ArchiveChoice choice)
    {
        // If the choice names a password field that the archived entry has, only that field's
        // value is written onto the current entry. Otherwise the archived entry, passed through
        // WithExistingCategory, replaces the current one but keeps its favorite appearance.
        Entry updated = choice.PasswordFieldId is { } id && choice.Entry.Entry.Fields.TryGetValue(id, out string? value)
            ? entry with { Fields = entry.Fields.SetItem(id, value) }
            : data.WithExistingCategory(choice.Entry.Entry) with {
                FavoriteAppearance = entry.FavoriteAppearance
            };
        // The replaced entry is remembered in the archive with the current UTC time in the same
        // save, so the state being overwritten stays recoverable.
        await SaveAsync((data with { Entries = data.Entries.Replace(entry, updated) })
            .WithArchive(data.Archive.Remember(entry, DateTimeOffset.UtcNow)));
        OpenVaultEntry(updated.Id);
    }

    private async Task BackupAsync()
    {
        // TryBackupAsync reports success as a bool, and each outcome gets its own status message;
        // failure also passes true to Status.
        if (await TryBackupAsync())
        {
            Status("Verschlüsselte Sicherung ist vorhanden.");
        }
        else
        {
            Status("Die Sicherung konnte nicht erstellt werden.", true);
        }
    }

    private async Task OpenBackupAsync(BackupChoice choice)
    {
        // A choice without a version means no existing backup was picked, so a new backup is
        // created instead.
        if (choice.Version is not { } version)
        {
            await BackupAsync();
            return;
        }
        VaultCipher unlocked = cipher!;
        VaultSnapshot snapshot = await new FileVaultStore(choice.Version.Path).ReadAsync();
        byte[] encrypted = snapshot.Bytes;
        // The backup is decrypted, on a thread pool thread, only when the current cipher shares
        // its key. Otherwise, or when reading yields null, only the copy dialog is shown.
        bool requiresBackupPassword = !unlocked.SharesBackupKey(encrypted);
        VaultData? backupData = requiresBackupPassword ? null : await Task.Run(() => unlocked.ReadRelatedSnapshot(encrypted));
        if (backupData is null)
        {
            await ShowBackupCopyAsync(version, encrypted);
            return;
        }
        await ShowBackupEntriesAsync(version, encrypted, backupData);
    }

    private async Task ShowBackupCopyAsync(VaultBackups.Version version, byte[] encrypted)
    {
        Button close = new()
        {
            Content = "Fenster schlie" +
                "ßen"
        };
        Button makeCopy = new() { Content = "Kopie erstellen" };
        Window? window = null;
        close.Click += (_, _) => window!.Close();
        // Closing the window without a result makes ShowDialog return null, so the non-null
        // SnapshotChoice here is how the caller tells a copy request from a plain close.
        makeCopy.Click += (_, _) => window!.Close(new SnapshotChoice(null));
        window = new Window
        {
            Title = "Samabhash", SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            Content = new StackPanel { Margin = new Thickness(14), Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { close, makeCopy } }
        };
        window.Opened += (_, _) => close.Focus();
        if (await window.ShowDialog<SnapshotChoice?>(this) is not null)
        {
            await OpenBackupCopyAsync(version, encrypted);
        }
    }

    private async Task ShowBackupEntriesAsync(VaultBackups.Version version, byte[] encrypted, VaultData snapshot)
    {
        ListBox list = new() { ItemsSource = snapshot.Entries };
        Button cancel = new() { Content = "Fenster schlie" + "ßen" };
        Button makeCopy = new() { Content = "Kopie erstellen" };
        Button recover = new() { Content = "Wiederherstellen", IsEnabled = false };
        Window? window = null;
        cancel.Click += (_, _) => window!.Close();
        makeCopy.Click += (_, _) => window!.Close(new SnapshotChoice(null));
        recover.Click += (_, _) => window!.Close(new SnapshotChoice(list.SelectedItem as Entry));
        // Recovery needs both a writable vault and a selected Entry, and this is re-checked on
        // every selection change.
        list.SelectionChanged += (_, _) => recover.IsEnabled = Writable && list.SelectedItem is Entry;
        window = new Window
        {
            Title = "Samabhash", Width = 460, Height = 430, CanResize = false,
            Content = new DockPanel { Margin = new Thickness(14), LastChildFill = true, Children =
            {
                new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, makeCopy, recover } },
                list
            } }
        };
        if (await window.ShowDialog<SnapshotChoice?>(this) is not { } result)
        {
            return;
        }
        // A result with no Entry comes from the copy button rather than from recovery.
        if (result.Entry is not { } selected)
        {
            await OpenBackupCopyAsync(version, encrypted);
            return;
        }
        (string templateId, ImmutableArray<EntryTemplate> templates) restored =
            ResolveRecoveredTemplate(selected, snapshot);
        FavoriteCardAppearance? favoriteAppearance = selected.FavoriteAppearance;
        // The recovered entry gets a fresh Id, so it is added beside the current entries instead
        // of replacing one. Its favorite appearance is kept with Position cleared.
        Entry copy = data.WithExistingCategory(selected) with
        {
            Id = Guid.NewGuid(), TemplateId = restored.templateId,
            FavoriteAppearance = favoriteAppearance is null
                ? null
                : favoriteAppearance with { Position = null }
        };
        // The copy's attached images and files are combined with the current and snapshot
        // collections. This gives the ids stored on the copy and the collections saved below.
        var (imageIds, images) = IncludeSnapshotFiles(copy.AttachedImages, data.Images, snapshot.Images);
        var (attachmentIds, attachments) = IncludeSnapshotFiles(copy.AttachedFiles, data.Attachments, snapshot.Attachments);
        copy = copy with { ImageIds = imageIds, AttachmentIds = attachmentIds };
        ImmutableArray<Entry> entries = data.Entries.Add(copy);
        // The template id and the custom template list saved here both come from
        // ResolveRecoveredTemplate for the selected entry.
        await SaveAsync(data with
        {
            Entries = entries, CustomTemplates = restored.templates, Images = images,
            Attachments = attachments
        });
        OpenVaultEntry(copy.Id);
    }
}
