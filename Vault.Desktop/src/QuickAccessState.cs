using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// The controls and handlers of the quick access window (Strg+K). ShowQuickAccess builds the
    /// controls; the window closes with the chosen QuickAction: an entry with the field to copy,
    /// or without a field to open the entry.
    /// </summary>
    private sealed class QuickAccessState
    {
        internal MainWindow owner = null!;
        internal TextBox search = null!;
        internal ListBox entries = null!;
        internal ComboBox fields = null!;
        internal Button copy = null!;
        internal Button open = null!;
        internal Window window = null!;
        internal QuickAction? choice;

        /// <summary>
        /// Lists the entries matching the search the way the entry list does, the most recently
        /// used first, then by title, and selects the first.
        /// </summary>
        internal void Refresh()
        {
            var query = search.Text?.Trim() ?? "";
            var data = owner.data;
            var matches = data.Entries
                .Where(entry => EntryTemplates.Matches(entry, query, data.CustomTemplates))
                .OrderByDescending(entry => owner.entryUse.GetValueOrDefault(entry.Id))
                .ThenBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            entries.ItemsSource = matches;
            entries.SelectedIndex = matches.Length == 0 ? -1 : 0;
        }

        internal bool IsChosenEntry(Entry entry) => entry.Id == choice?.Id;

        internal void OnSearchChanged(object? sender, TextChangedEventArgs e) => Refresh();

        /// <summary>
        /// Up and Down move through the results while the search keeps the focus, staying within
        /// the first and last result.
        /// </summary>
        internal void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key is not (Key.Down or Key.Up) || entries.ItemCount == 0) return;
            entries.SelectedIndex = Math.Clamp(entries.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, entries.ItemCount - 1);
            if (entries.SelectedItem is { } selected) entries.ScrollIntoView(selected);
            e.Handled = true;
        }

        /// <summary>
        /// Offers the filled fields of the selected entry, with the password preselected when it
        /// has one.
        /// </summary>
        internal void OnEntrySelected(object? sender, SelectionChangedEventArgs e)
        {
            var entry = entries.SelectedItem as Entry;
            var offered = entry is null ? [] : EntryTemplates.Resolve(entry, owner.data.CustomTemplates).Fields
                .Where(field => entry.Fields.GetValueOrDefault(field.Id) is { Length: > 0 })
                .Select(field => new FieldChoice(field.Id, field.Label))
                .ToArray();
            fields.ItemsSource = offered;
            fields.SelectedItem = offered.FirstOrDefault(field => field.Id == EntryTemplates.PasswordId)
                ?? offered.FirstOrDefault();
            open.IsEnabled = entry is not null;
            copy.IsEnabled = fields.SelectedItem is FieldChoice;
        }

        internal void OnFieldSelected(object? sender, SelectionChangedEventArgs e) =>
            copy.IsEnabled = entries.SelectedItem is Entry && fields.SelectedItem is FieldChoice;

        internal void OnCloseClick(object? sender, RoutedEventArgs e) => window.Close();

        internal void OnOpenClick(object? sender, RoutedEventArgs e) => CloseWithEntry();

        internal void OnEntryDoubleTapped(object? sender, TappedEventArgs e) => CloseWithEntry();

        internal void OnCopyClick(object? sender, RoutedEventArgs e)
        {
            if (entries.SelectedItem is Entry entry && fields.SelectedItem is FieldChoice field)
                window.Close(new QuickAction(entry.Id, field.Id));
        }

        internal void OnWindowOpened(object? sender, EventArgs e) => search.Focus();

        /// <summary>Closing without a field opens the entry instead of copying.</summary>
        private void CloseWithEntry()
        {
            if (entries.SelectedItem is Entry entry) window.Close(new QuickAction(entry.Id, null));
        }

        private sealed record FieldChoice(string Id, string Label)
        {
            public override string ToString() => Label;
        }
    }
}
