using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Vault.Core;

namespace Vault.Tests.Desktop;

public class ArchiveJobTests
{
    [AvaloniaFact]
    public async Task RestoresFromTheTrashAnOlderVersionAndOnlyAPassword()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        // In the website template, field 1 is the user name and field 2 the password.
        TextBox Field(int index) => WindowHarness.All<TextBox>(w.EntryFields)[index];
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Webseite");
        w.EntryTitle.Text = "Mail";
        (Field(1).Text, Field(2).Text) = ("anna", "altes-Passwort");
        await h.Saved(() => WindowHarness.Tap(w.SaveEntry));
        (Field(1).Text, Field(2).Text) = ("berta", "neues-Passwort");
        await h.Saved(() => WindowHarness.Tap(w.SaveEntry));

        // The older version holds anna with the old password.
        async Task<Window> History()
        {
            // History opens as the only owned window. The older version is picked by its user name
            // anna.
            await h.Menu(w.EntryHistoryMenu, () => w.OwnedWindows.Count == 1);
            var history = await h.Owned();
            var list = WindowHarness.All<ListBox>(history)[0];
            list.SelectedItem = list.Items.OfType<ArchivedEntry>().First(item => item.Entry.Fields["username"] == "anna");
            return history;
        }
        var history = await History();
        // Only the password is taken over, so the user name stays berta.
        await h.Saved(() => WindowHarness.Tap(WindowHarness.Button(history, "Nur Passwort übernehmen")));
        Assert.Equal(("berta", "altes-Passwort"), (Field(1).Text, Field(2).Text));
        history = await History();
        // A full restore brings back the user name as well.
        await h.Saved(() => WindowHarness.Tap(WindowHarness.Button(history, "Wiederherstellen")));
        Assert.Equal("anna", Field(1).Text);

        // Removing asks first, and "Verschieben" moves the entry to the trash.
        await h.Click(w.RemoveEntry, () => w.OwnedWindows.Count == 1);
        await h.Press("Verschieben", () => w.EntryList.ItemCount == 0);
        await h.Menu(w.TrashMenu, () => w.OwnedWindows.Count == 1);
        var trash = await h.Owned();
        WindowHarness.All<ListBox>(trash)[0].SelectedIndex = 0;
        await h.Saved(() => WindowHarness.Tap(WindowHarness.Button(trash, "Wiederherstellen")));
        // Restoring from the trash brings back the last saved state: anna with the old password.
        Assert.Equal(["Mail"], h.Titles);
        Assert.Equal(("anna", "altes-Passwort"), (Field(1).Text, Field(2).Text));
    }
}
