/*
 * Implements two main-window tasks: a quick-access dialog and saving the entry draft, with a
 * size-checked reader for attachment files. The dialog keeps its controls and handlers on one
 * QuickAccessState object and returns a QuickAction that either copies a field or opens an entry.
 * Saving builds a new immutable Entry from the editor controls and merges it, the draft's images
 * and attachments, and any new custom template into a copy of the vault data. It archives the
 * previous version when it changed, then persists the data and refreshes the lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    private async void ShowQuickAccess()
    {
        var state = new QuickAccessState { owner = this };
        // Nothing is built or shown when CanOpenVaultTool is false.
        if (!CanOpenVaultTool) return;

        state.search = new TextBox { PlaceholderText = "Titel, Benutzername oder Webadresse", IsUndoEnabled = false };
        state.entries = new ListBox();
        state.fields = new ComboBox { MinWidth = 136 };
        AutomationProperties.SetName(state.search, "Einträge suchen");
        AutomationProperties.SetName(state.entries, "Suchergebnisse");
        AutomationProperties.SetName(state.fields, "Zu kopierendes Feld");
        var close = new Button { Content = "Schließen", IsCancel = true };
        state.copy = new Button { Content = "Kopieren", IsEnabled = false };
        state.open = new Button { Content = "Eintrag öffnen", IsDefault = true, IsEnabled = false, Classes = { "primary" } };
        var buttons = DialogButtons(close, state.open);
        // Inserting at positions 1 and 2 places the field picker and the copy button after the
        // first child of the panel DialogButtons returns.
        buttons.Children.Insert(1, state.fields);
        buttons.Children.Insert(2, state.copy);
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 10,
            Children = { state.search, state.entries, buttons }
        };
        // The search box needs no SetRow call because a Grid puts children in row 0 by default,
        // and the results list takes the star-sized row.
        Grid.SetRow(state.entries, 1);
        Grid.SetRow(buttons, 2);
        state.window = CreateToolWindow("Schnellzugriff", 685, 480, layout);

        state.search.TextChanged += state.OnSearchChanged;
        state.search.KeyDown += state.OnSearchKeyDown;
        state.entries.SelectionChanged += state.OnEntrySelected;
        state.fields.SelectionChanged += state.OnFieldSelected;
        close.Click += state.OnCloseClick;
        state.open.Click += state.OnOpenClick;
        state.entries.DoubleTapped += state.OnEntryDoubleTapped;
        state.copy.Click += state.OnCopyClick;
        // Refresh runs after the handlers are attached and before the window opens, so the list is
        // already filled when it first appears.
        state.Refresh();
        state.window.Opened += state.OnWindowOpened;

        state.choice = await ShowModalAsync<QuickAction>(state.window, HelpTopic.Entries);
        // A dismissed dialog leaves choice null, and a null cipher also ends the method without
        // copying or opening anything.
        if (state.choice is null || cipher is null) return;
        // The entry is looked up again in the current data, so an entry that disappeared while the
        // dialog was open is silently ignored.
        var entry = data.Entries.FirstOrDefault(state.IsChosenEntry);
        if (entry is null) return;

        // A chosen field that the entry lacks falls through to opening the entry instead of
        // copying.
        if (state.choice.Field is { } field && entry.Fields.TryGetValue(field, out var value))
        {
            await CopyTextAsync(value, entry.Id);
        }
        else
        {
            OpenVaultEntry(entry.Id);
        }
    }

    private async Task<byte[]> ReadAttachmentAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        // Oversized files are rejected from their reported length before any bytes are read, and
        // BoundedStream still caps the read at MaxBytes.
        if (stream.Length > VaultFile.MaxBytes)
        {
            throw new InvalidDataException("Eine Datei darf höchstens 5 MiB groß sein.");
        }

        var bytes = await BoundedStream.ReadAsync(stream, VaultFile.MaxBytes, CancellationToken.None);
        // A null image or attachment dictionary counts as zero stored bytes.
        var stored = (data.Images?.Values.Sum(ImageSize) ?? 0L)
            + (data.Attachments?.Values.Sum(FileSize) ?? 0L);
        var pending = entryImages.Where(IsPendingImage).Sum(PendingImageSize)
            + entryAttachments.Where(IsPendingAttachment).Sum(PendingFileSize);
        // For example, a 2 MiB file on top of 15 MiB already stored or pending totals 17 MiB and
        // is rejected under the 16 MiB limit named in the message.
        if (bytes.Length + stored + pending > VaultFile.MaxTotalBytes)
        {
            throw new InvalidDataException("Die Datei würde die maximale Tresorgröße von 16 MiB überschreiten.");
        }
        return bytes;
    }

    private static long ImageSize(VaultImage image) => image.Bytes.Length;

    private static long FileSize(VaultFile file) => file.Bytes.Length;

    private static long PendingImageSize(EntryImageAttachment item) => item.Image.Bytes.Length;

    private static long PendingFileSize(EntryFileAttachment item) => item.File.Bytes.Length;

    private async Task SaveEntryAsync()
    {
        // Saving does nothing when HasUnsavedEntry reports no changes.
        if (!HasUnsavedEntry()) return;
        if (string.IsNullOrWhiteSpace(EntryTitle.Text)) throw new ArgumentException("Gib dem Eintrag einen Titel.");
        var source = editedEntry;
        // An edited entry must still be present in data.Entries; only a draft started from
        // newEntryTemplate may have no source.
        if (newEntryTemplate is null && (source is null || !data.Entries.Contains(source)))
            throw new InvalidOperationException("Dieser Eintrag hat sich geändert. Aktualisiere den Tresor und versuche es erneut.");
        var template = EntryFields.Template ?? throw new InvalidDataException("Wähle zuerst einen Eintragstyp.");
        var target = EntryCategory.SelectedItem as CategoryOption ?? NoCategory;
        var before = CurrentCategory;
        var selectedTab = EntryTabs.SelectedIndex;
        // Reusing the source Id keeps the entry's identity across edits, and empty draft
        // collections are stored as default rather than as empty arrays.
        var entry = new Entry(source?.Id ?? Guid.NewGuid(), target.Id, EntryTitle.Text.Trim(),
            template.Id, EntryFields.GetValues(), EntryNotes.Text ?? "")
        {
            IsFavorite = EntryFavoriteInput.IsChecked == true,
            FavoriteAppearance = source?.FavoriteAppearance,
            AdditionalFields = draftAdditionalFields.IsEmpty ? default : draftAdditionalFields,
            RemovedFieldIds = draftRemovedFieldIds.IsEmpty ? default : draftRemovedFieldIds,
            ImageIds = entryImages.IsEmpty ? default : [.. entryImages.Select(item => item.Id)],
            AttachmentIds = entryAttachments.IsEmpty ? default : [.. entryAttachments.Select(item => item.Id)]
        };
        var entries = source is null ? data.Entries.Add(entry) : data.Entries.Replace(source, entry);
        var templates = data.CustomTemplates;
        // Only templates whose Id starts with "custom-" and is not already listed are added, so
        // saving twice cannot duplicate a template.
        if (newEntryTemplate is { } created && created.Id.StartsWith("custom-", StringComparison.Ordinal)
            && !templates.Any(candidate => candidate.Id == created.Id))
            templates = templates.Add(created);
        var nextData = data with { Entries = entries, CustomTemplates = templates };
        // SetItems overwrites stored items that have the same Id, so re-saved images and files
        // replace their earlier versions.
        if (!entryImages.IsEmpty)
            nextData = nextData with
            {
                Images = (nextData.Images ?? ImmutableDictionary<Guid, VaultImage>.Empty)
                    .SetItems(entryImages.Select(item => KeyValuePair.Create(item.Id, item.Image)))
            };
        if (!entryAttachments.IsEmpty)
            nextData = nextData with
            {
                Attachments = (nextData.Attachments ?? ImmutableDictionary<Guid, VaultFile>.Empty)
                    .SetItems(entryAttachments.Select(item => KeyValuePair.Create(item.Id, item.File)))
            };
        if (source is not null && EntryChangedForHistory(source, entry))
            nextData = nextData.WithArchive(data.Archive.Remember(source, DateTimeOffset.UtcNow));
        await SaveAsync(nextData);
        RecordEntryUse(entry.Id);
        editing = false;
        // The search box is cleared while refreshing is true, so code that checks this flag can
        // tell the change apart from typing.
        refreshing = true;
        SearchEntries.Text = "";
        refreshing = false;
        // The list stays on the previous category when the saved entry is still visible there;
        // otherwise it switches to the entry's new category.
        RefreshLists(InView(entry, before) ? before : target, entry.Id);
        // The tab index captured before saving is restored because rebuilding the lists can change
        // the selected tab.
        EntryTabs.SelectedIndex = selectedTab;
    }
}
