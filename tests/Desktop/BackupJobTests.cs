using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Vault.Tests.Desktop;

public class BackupJobTests
{
    [AvaloniaFact]
    public async Task ASaveLeavesABackupThatBringsBackATrashedEntry()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        await h.AddWebsiteAsync("Bank");
        await h.Click(w.RemoveEntry, () => w.OwnedWindows.Count == 1);
        await h.Saved(() => WindowHarness.Tap(WindowHarness.Button(w.OwnedWindows[0], "Verschieben")));
        Assert.Empty(h.Titles);

        // The newest backup holds the vault as it was before the entry went to the trash.
        await h.Menu(w.BackupsMenu, () => w.OwnedWindows.Count == 1);
        var dialog = await h.Owned();
        var backups = WindowHarness.All<ListBox>(dialog)[0];
        // The two saves, adding and trashing, leave two backups.
        Assert.Equal(2, backups.ItemCount);
        backups.SelectedIndex = 0;
        // The wait ends only once a different owned window has replaced the list dialog.
        await h.Press("Sicherung ansehen…", () => w.OwnedWindows.Count == 1 && w.OwnedWindows[0] != dialog);
        var snapshot = w.OwnedWindows[0];
        WindowHarness.All<ListBox>(snapshot)[0].SelectedIndex = 0;
        await h.Saved(() => WindowHarness.Tap(WindowHarness.Button(snapshot, "Wiederherstellen")));

        // Locking and reopening shows that the restore was saved, not only displayed.
        await h.LockAndOpenAsync();
        Assert.Equal(["Bank"], h.Titles);
    }
}
