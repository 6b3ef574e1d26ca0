/*
 * Shows a modal dialog listing archived entries and returns what the user picked as an
 * ArchiveChoice: the selected entry with a purge flag, or with the id of one password field to
 * take over alone, or null when the dialog is simply closed. Selecting an item enables the recover
 * and purge buttons when the vault is writable. When a current entry is given, its resolved
 * template supplies the password fields offered for that selection.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow
{
    async Task<ArchiveChoice?> ArchiveChoiceAsync(IReadOnlyList<ArchivedEntry> items, Entry? current, string title, bool canPurge,
        string description)
    {
        var empty = items.Count == 0;
        // With no items the list is hidden, and the description further down is swapped for a
        // notice that nothing is there yet.
        ListBox list = new() { ItemsSource = items, IsVisible = !empty };
        Grid layout = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 10 };
        var window = CreateToolWindow(title, 675, 475, layout);
        Button close = new() { Content = "Schließen", IsCancel = true };
        Button recover = new() { Content = "Wiederherstellen" };
        recover.Classes.Add("primary");
        recover.IsEnabled = false;
        Button purge = new() { Content = "Endgültig löschen…", IsVisible = canPurge, IsEnabled = false };
        ComboBox passwordFields = new() { MinWidth = 160 };
        Button recoverPassword = new() { Content = "Nur Passwort übernehmen", IsEnabled = false };
        StackPanel passwordActions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            IsVisible = false
        };
        passwordActions.Children.Add(passwordFields);
        passwordActions.Children.Add(recoverPassword);
        // Password-only recovery needs both a writable vault and a chosen field, so an empty field
        // list keeps the button disabled.
        passwordFields.SelectionChanged += (_, _) => recoverPassword.IsEnabled = Writable && passwordFields.SelectedItem is PasswordField;
        // Purge is false here and the third value carries the chosen field's id, which
        // distinguishes this from a full recovery.
        recoverPassword.Click += (_, _) => window.Close(new ArchiveChoice((ArchivedEntry?)list.SelectedItem, false,
            (passwordFields.SelectedItem as PasswordField)?.Id));
        close.Click += (_, _) => window.Close();
        recover.Click += (_, _) => window.Close(new ArchiveChoice((ArchivedEntry?)list.SelectedItem, false));
        purge.Click += (_, _) => window.Close(new ArchiveChoice((ArchivedEntry?)list.SelectedItem, true));
        list.SelectionChanged += (_, _) =>
        {
            ArchivedEntry? selection = list.SelectedItem as ArchivedEntry;
            // Recover and purge share one rule: the vault must be writable and an archived item
            // must be selected.
            recover.IsEnabled = purge.IsEnabled = Writable && selection is not null;
            // Without a current entry there is no template to read password fields from, so the
            // password row stays hidden.
            if (current is null)
                return;
            // A field is offered only if the template marks it as a password and the archived
            // entry holds a non-empty value for its id. For example, a template field missing from
            // the archived entry reads as "" and is left out.
            PasswordField[] fields = selection is null
                ? []
                : EntryTemplates.Resolve(current, data.CustomTemplates).Fields
                    .Where(field => VaultPasswordCheck.IsPassword(field)
                        && selection.Entry.Fields.GetValueOrDefault(field.Id, "").Length != 0)
                    .Select(field => new PasswordField(field.Id, field.Label))
                    .ToArray();
            passwordFields.ItemsSource = fields;
            // The first field is preselected when there are any, and -1 clears the selection when
            // the list is empty.
            passwordFields.SelectedIndex = fields.Length == 0 ? -1 : 0;
            passwordActions.IsVisible = Writable && fields.Length != 0;
        };
        var buttons = DialogButtons(close, recover);
        // Purge is inserted at index 1 among the row's children, so it sits next to the first
        // button.
        buttons.Children.Insert(1, purge);
        Grid.SetRow(list, 1);
        Grid.SetRow(passwordActions, 2);
        Grid.SetRow(buttons, 3);
        layout.Children.Add(ToolDescription(empty ? "Hier sind noch keine Einträge vorhanden." : description));
        layout.Children.Add(list);
        layout.Children.Add(passwordActions);
        layout.Children.Add(buttons);
        return await ShowModalAsync<ArchiveChoice>(window, HelpTopic.Backups);
    }
}
