/*
 * Takes one entry through its whole life in a headless MainWindow: a save without a title is
 * refused, a titled save appears in the list, cancel restores the saved title, a rename goes
 * through the row's context menu, an added text field is saved, and the entry is moved to the
 * trash. Each LockAndOpenAsync checks that a change survived reopening the vault, not just that
 * the window shows it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Vault.Core;

namespace Vault.Tests.Desktop;

public class EntryJobTests
{
    [AvaloniaFact]
    public async Task CreatesRefusesDiscardsRenamesExtendsAndTrashesAnEntry()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Webseite");
        WindowHarness.All<TextBox>(w.EntryFields)[0].Text = "https://bank.example";
        // A web address alone does not make an entry. The list stays empty until a title is given.
        await h.Click(w.SaveEntry, () => w.StatusLine.Text == "Gib dem Eintrag einen Titel.");
        Assert.Empty(w.EntryList.Items);

        w.EntryTitle.Text = "Bank";
        await h.Click(w.SaveEntry, () => h.Titles.SequenceEqual(["Bank"]));
        w.EntryTitle.Text = "Verworfen";
        await h.Click(w.CancelEntry, () => w.StatusLine.Text == "Änderungen verworfen.");
        Assert.Equal("Bank", w.EntryTitle.Text);

        // Renaming goes through the context menu of the selected row.
        w.UpdateLayout();
        // The selected row's ContextMenu is read only after UpdateLayout has created the row
        // containers and ContextRequested has been raised on the list. ContainerFromIndex returns
        // null for a row that has no container.
        w.EntryList.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
        var row = (ListBoxItem)w.EntryList.ContainerFromIndex(w.EntryList.SelectedIndex)!;
        WindowHarness.Choose(row.ContextMenu!.ItemsSource, "Umbenennen…");
        WindowHarness.All<TextBox>(await h.Owned())[0].Text = "Hausbank";
        await h.Press("Speichern", () => h.Titles.SequenceEqual(["Hausbank"]));

        WindowHarness.Choose(((MenuFlyout)w.AddFieldButton.Flyout!).ItemsSource, "Text");
        WindowHarness.All<TextBox>(await h.Owned())[0].Text = "Kundennummer";
        await h.Press("Hinzufügen", () => w.OwnedWindows.Count == 0);
        // [^1] is the last text box, which belongs to the field just added.
        WindowHarness.All<TextBox>(w.EntryFields)[^1].Text = "4711";
        await h.Click(w.SaveEntry, () => w.StatusLine.Text == "Tresor gespeichert.");

        await h.LockAndOpenAsync();
        // The search narrows the list; it also looks in the web address.
        w.SearchEntries.Text = "Girokonto";
        // Girokonto appears in neither the title nor the address, so the list empties.
        await h.Until(() => h.Titles.Length == 0);
        w.SearchEntries.Text = "bank.example";
        await h.Until(() => h.Titles.SequenceEqual(["Hausbank"]));
        w.EntryList.SelectedIndex = 0;
        Assert.Equal("Hausbank", w.EntryTitle.Text);
        Assert.Equal("4711", WindowHarness.All<TextBox>(w.EntryFields)[^1].Text);

        // Removing first asks for confirmation in an owned window. Verschieben confirms, and the
        // entry is still gone after the vault is reopened.
        await h.Click(w.RemoveEntry, () => w.OwnedWindows.Count == 1);
        await h.Press("Verschieben", () => w.EntryList.ItemCount == 0);
        await h.LockAndOpenAsync();
        Assert.Equal(0, w.EntryList.ItemCount);
    }
}
