/*
 * Builds a plain-text summary of one entry for the clipboard, reacts to changes in the entry list
 * selection, and exports the selected image or file attachment. When the entry being copied is the
 * one open in the editor, the copy is built from the editor controls, so unsaved edits appear in
 * the text. A selection change while a draft is pending first puts the old selection back. It
 * moves on to the new entry only after the draft is resolved and the vault is still unlocked.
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
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Vault.Core;
using SysEnvironment = System.Environment;

namespace Vault.Desktop;
public sealed partial class MainWindow {
    async Task CopyAllAsync(Guid entryId) {
        if (!CanChangeEntrySelection || data.Entries.FirstOrDefault(entry => entry.Id == entryId) is not { } entry) return;
        // True only when the editor is open on this same entry; every later "current ? … : …" then
        // reads the live controls instead of the stored entry.
        var current = editing && editedEntry is { } edited && edited.Id == entryId;
        var values = current ? EntryFields.GetValues() : entry.Fields;
        // The editor's template wins; if it is null, or the entry is not being edited, the
        // template is resolved from the entry and the custom templates.
        var template = (current ? EntryFields.Template : null) ?? EntryTemplates.Resolve(entry, data.CustomTemplates);
        var text = new System.Text.StringBuilder();
        var title = current ? EntryTitle.Text?.Trim() : entry.Title;
        // A blank edited title falls back to the stored title rather than leaving the first line
        // empty.
        text.AppendLine(string.IsNullOrEmpty(title) ? entry.Title : title);
        var categoryId = current
            ? (EntryCategory.SelectedItem as CategoryOption)?.Id
            : entry.CategoryId;
        var category = data.Categories.FirstOrDefault(category => category.Id == categoryId);
        if (category is not null) text.AppendLine($"Kategorie: {category.Name}");
        foreach (var field in template.Fields) {
            // Lines follow the template's field order and skip missing or empty values, so a value
            // whose field id is not in the template is never copied.
            if (values.GetValueOrDefault(field.Id) is { Length: > 0 } value) text.AppendLine($"{field.Label}: {value}");
        }
        var notes = current ? EntryNotes.Text : entry.Notes;
        if (!string.IsNullOrWhiteSpace(notes)) text.AppendLine().AppendLine("Notiz").AppendLine(notes);
        var imageNames = current
            ? entryImages.Select(item => item.Image.Name)
            : entry.AttachedImages.Select(id => data.Images[id].Name);
        var attachmentNames = current
            ? entryAttachments.Select(item => item.File.Name)
            : entry.AttachedFiles.Select(id => data.Attachments[id].Name);
        foreach (var name in imageNames) text.AppendLine($"Bild: {name}");
        foreach (var name in attachmentNames) text.AppendLine($"Anhang: {name}");
        // The entry id goes along with the text to the shared copy helper.
        await CopyTextAsync(text.ToString(), entryId);
    }

    async void EntrySelectionChanged(SelectionChangedEventArgs e) {
        if (!CanChangeEntrySelection) return;
        // The target is read before the list selection is reverted below, so it is not lost.
        var nextEntry = CurrentEntry;
        if (HasUnsavedEntry()) {
            var originalCategory = CurrentCategory;
            refreshing = true;
            EntryList.SelectedItem = e.RemovedItems.OfType<Entry>().FirstOrDefault();
            refreshing = false;
            // The vault may be locked while the draft dialog is awaited, and locking nulls the
            // cipher, so nothing is recorded or refreshed then.
            if (await ResolveEntryDraftAsync() && cipher is not null) {
                if (nextEntry is not null) RecordEntryUse(nextEntry.Id);
                RefreshLists(originalCategory, nextEntry?.Id);
            }
        } else {
            if (nextEntry is not null) RecordEntryUse(nextEntry.Id);
            ShowEntry(nextEntry);
        }
    }

    async void ExportAttachment(object? sender, RoutedEventArgs e) {
        // Both export handlers wrap the single selected item in a one-element array for the shared
        // export routine.
        if (EntryAttachments.SelectedItem is EntryFileAttachment attachment) await ExportAttachmentsAsync([attachment.File]);
    }
    async void ExportImage(object? sender, RoutedEventArgs e) {
        if (EntryImages.SelectedItem is EntryImageAttachment image) await ExportAttachmentsAsync([image.Image]);
    }
}
