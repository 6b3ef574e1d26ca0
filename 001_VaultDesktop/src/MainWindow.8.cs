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
    private async Task RunQuickAsync()
    {
        string query = quickQuery.Text?.Trim() ?? "";
        if (query.Length == 0)
        {
            // An empty query repeats the last quick action while its entry can still be found, and
            // otherwise falls back to the chooser.
            if (lastQuickAction?.Id is { } id && TryFindQuickEntry(id) is { } remembered)
            {
                await OpenQuickEntryAsync(remembered);
            }
            else
            {
                await ShowChooserAsync();
            }
            return;
        }
        QuickEntry[] matches = Quick(query);
        if (matches.Length == 1)
        {
            // A single match skips the dialog. It hands over the first template field FilledQuick
            // accepts, or null when none does.
            await CompleteQuickActionAsync(matches[0], matches[0].Template.Fields.FirstOrDefault(FilledQuick)?.Id);
            return;
        }
        Window? window = null;
        ListBox entries = new()
        {
            ItemsSource = matches,
            ItemTemplate = new FuncDataTemplate<QuickEntry>((_, _) => QuickLabel())
        };
        ComboBox fields = new() { DisplayMemberBinding = new Avalonia.Data.Binding(nameof(QuickField.Label)) };
        Button cancel = new() { Content = "Fenster schlie" + "ßen" };
        Button copy = new() { Content = "Kopieren", IsEnabled = false };
        Button open = new() { Content = "Aufklappen", IsEnabled = false };
        entries.SelectionChanged += (_, _) =>
        {
            if (entries.SelectedItem is not QuickEntry result)
            {
                fields.ItemsSource = null;
                open.IsEnabled = false;
                return;
            }
            // Only fields with a non-empty value in the entry are offered.
            fields.ItemsSource = result.Template.Fields.Where(field => result.Entry.Fields.GetValueOrDefault(field.Id) is { Length: > 0 })
                .Select(field => new QuickField(field.Id, field.Label)).ToArray();
            // Preselects the password field when it is offered, and otherwise the first offered
            // field.
            fields.SelectedItem = fields.Items.OfType<QuickField>().FirstOrDefault(field => field.Id == "password") ?? fields.Items.OfType<QuickField>().FirstOrDefault();
            open.IsEnabled = true;
        };
        fields.SelectionChanged += (_, _) => copy.IsEnabled = fields.SelectedItem is QuickField;
        cancel.Click += (_, _) => window!.Close();
        open.Click += (_, _) => OpenQuick();
        entries.DoubleTapped += (_, _) => OpenQuick();
        copy.Click += (_, _) => Go();
        void Go()
        {
            if (entries.SelectedItem is QuickEntry result && fields.SelectedItem is QuickField field)
            {
                // Closing with a field id asks for that field's value. OpenQuick closes with a
                // null field id, which opens the entry instead.
                window!.Close(new QuickAction(result.Entry.Id, field.Id));
            }
        }
        void OpenQuick()
        {
            if (entries.SelectedItem is QuickEntry result)
            {
                window!.Close(new QuickAction(result.Entry.Id, null));
            }
        }
        TextBox search = new() { Text = query };
        search.KeyDown += (_, args) =>
        {
            if ((args.Key is Key.Down or Key.Up) && entries.ItemCount > 0)
            {
                // Stepping from no selection (index -1) lands on 0 for both keys, and Clamp keeps
                // Up at the first item and Down at the last. With 3 items, Down from 2 stays at 2.
                entries.SelectedIndex = Math.Clamp(entries.SelectedIndex + (args.Key == Key.Down ? 1 : -1), 0, entries.ItemCount - 1);
                entries.ScrollIntoView(entries.SelectedItem!);
                args.Handled = true;
            }
        };
        window = new Window
        {
            Title = "Samabhash", Width = 460, Height = 430, CanResize = false, Icon = ThemeSource.DesktopIcon,
            Content = new DockPanel { Margin = new Thickness(14), LastChildFill = true, Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, copy, open } }
                .With(p => DockPanel.SetDock(p, Dock.Bottom)),
                new Button { Content = "Auswählen...", Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Background = new SolidColorBrush(ThemeSource.Primary), Foreground = Brushes.White }
                .With(b => { DockPanel.SetDock(b, Dock.Bottom); b.Click += async (_, _) => { await ShowChooserAsync(); window!.Close(); }; }),
                new StackPanel { Spacing = 8, Children = { new HeaderedContent(search, "Quick-Eingabe"), entries, new HeaderedContent(fields, "Eintrag zur Übergabe an Tastatur-Eingabe") } } }
            }
        };
        window.Opened += (_, _) => search.Focus();
        QuickAction? choice = await window.ShowDialog<QuickAction?>(this);
        // The vault may change while the dialog is open, so a choice whose entry no longer exists
        // is dropped.
        if (choice is null || !data.Entries.Any(entry => entry.Id == choice.Id))
        {
            return;
        }
        await CompleteQuickActionAsync(choice);
    }

    private QuickEntry? TryFindQuickEntry(Guid id)
    {
        // Uses the same trash and EventId filters as Quick and also drops templates hidden in the
        // list, so a remembered id that no longer qualifies yields null.
        return data.Entries.Where(item => !item.InTrash && TemplateFor(item).Type != TemplateType.EventId)
            .Select(item => new { item, template = TemplateFor(item) })
            .Where(item => item.item.Id == id && !item.template.HiddenInList)
            .Select(item => new QuickEntry(item.item, item.template))
            .SingleOrDefault();
    }

    /// <summary>
    /// History order applies only to an empty query. For any other query every entry gets the
    /// default key, so order falls through to OrderKey, then template label, then creation time.
    /// </summary>
    private QuickEntry[] Quick(string query) => data.Entries.Where(item => !item.InTrash && TemplateFor(item).Type != TemplateType.EventId)
        .Where(item => EntryTemplates.Matches(item, query, data.CustomTemplates))
        .OrderBy(item => query.Length == 0 ? entryHistory.GetValueOrDefault(item.Id) : default)
        .Select(item => new { item, template = TemplateFor(item) })
        .ThenBy(item => OrderKey(item.item), StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(item => item.template.Label, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(item => item.item.CreatedAt)
        .Select(item => new QuickEntry(item.item, item.template)).ToArray();

    private async Task RestoreArchivedEntryAsync(Entry entry, ArchiveChoice choice)
    {
        // When the choice names a field that the archived version holds, only that field is
        // restored. Otherwise the whole archived entry replaces the current one, keeping the
        // current favorite appearance.
        Entry updated = choice.PasswordId is { } id && choice.Entry.Entry.Fields.TryGetValue(id, out string? value)
            ? entry with { Fields = entry.Fields.SetItem(id, value) }
            : data.WithExistingCategory(choice.Entry.Entry) with {
                FavoriteAppearance = entry.FavoriteAppearance
            };
        // The current state goes into the archive before it is replaced.
        await SaveAsync((data with { Entries = data.Entries.Replace(entry, updated) })
            .WithArchive(data.Archive.Remember(entry, DateTimeOffset.UtcNow)));
        OpenVaultEntry(updated.Id);
    }

    private async Task BackupAsync()
    {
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
        // A choice without a version means a new backup should be made.
        if (choice.Version is not { } version)
        {
            await BackupAsync();
            return;
        }
        VaultCipher unlocked = this.unlocked!;
        VaultSnapshot snapshot = await new FileVaultStore(choice.Version.Path).ReadAsync();
        byte[] encrypted = snapshot.Bytes;
        // The unlocked cipher reads the backup only when the backup shares its key. Otherwise, or
        // when reading gives null, only a copy of the backup is offered.
        bool requiresBackupPassword = !unlocked.SharesBackupKey(encrypted);
        VaultData? snapshot2 = requiresBackupPassword ? null : await Task.Run(() => unlocked.ReadRelatedSnapshot(encrypted));
        if (snapshot2 is null)
        {
            await ShowBackupCopyAsync(version, encrypted);
            return;
        }
        await ShowBackupEntriesAsync(version, encrypted, snapshot2);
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
        // A SnapshotChoice with no entry means "make a copy". Closing without a result returns
        // null, which means cancel.
        makeCopy.Click += (_, _) => window!.Close(new SnapshotChoice(null));
        window = new Window
        {
            Title = "Samabhash", SizeToContent = SizeToContent.WidthAndHeight, CanResize = false, Icon = ThemeSource.DesktopIcon,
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
        // Recovering needs a writable vault and a selected entry.
        list.SelectionChanged += (_, _) => recover.IsEnabled = Writable && list.SelectedItem is Entry;
        window = new Window
        {
            Title = "Samabhash", Width = 460, Height = 430, CanResize = false, Icon = ThemeSource.DesktopIcon,
            Content = new DockPanel { Margin = new Thickness(14), LastChildFill = true, Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, makeCopy, recover } }
                .With(p => DockPanel.SetDock(p, Dock.Bottom)),
                list
            } }
        };
        if (await window.ShowDialog<SnapshotChoice?>(this) is not { } result)
        {
            return;
        }
        // No entry in the result means a copy was requested instead of a recovery.
        if (result.Entry is not { } selected)
        {
            await OpenBackupCopyAsync(version, encrypted);
            return;
        }
        (string templateId, ImmutableArray<EntryTemplate> templates) restored =
            ResolveRecoveredTemplate(selected, snapshot);
        FavoriteCardAppearance? favoriteAppearance = selected.FavoriteAppearance;
        // The recovered entry gets a fresh id so it sits alongside, not over, any live entry with
        // the old id. The favorite position is cleared while the rest of the appearance is kept.
        Entry copy = data.WithExistingCategory(selected) with
        {
            Id = Guid.NewGuid(), TemplateId = restored.templateId,
            FavoriteAppearance = favoriteAppearance is null
                ? null
                : favoriteAppearance.Value with { Position = null }
        };
        // Images and attachments the entry uses are taken from the snapshot into the current
        // collections. The ids that come back are then written onto the entry.
        var (imageIds, images) = IncludeSnapshotFiles(copy.AttachedImages, data.Images, snapshot.Images);
        var (attachmentIds, attachments) = IncludeSnapshotFiles(copy.AttachedFiles, data.Attachments, snapshot.Attachments);
        copy = copy with { ImageIds = imageIds, AttachmentIds = attachmentIds };
        ImmutableArray<Entry> entries = data.Entries.Add(copy);
        await SaveAsync(data with
        {
            Entries = entries, CustomTemplates = restored.templates, Images = images,
            Attachments = attachments
        });
        OpenVaultEntry(copy.Id);
    }
}
