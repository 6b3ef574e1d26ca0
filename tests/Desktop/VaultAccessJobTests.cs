/*
 * Checks vault access in the window: opening a vault named at start, changing the master password
 * and adding a key file, refusing a save after another window has saved first, and locking after
 * the idle delay. Each test builds its vault through WindowHarness.CreateAsync. The conflict test
 * opens the same vault file in a second harness, so both windows start from the same stored state.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class VaultAccessJobTests
{
    [AvaloniaFact]
    public async Task OpensTheVaultNamedAtStart()
    {
        using var h = await WindowHarness.CreateAsync();
        h.Window.Close();
        // A second settings folder, so nothing but the start file names the vault.
        h.Window = new MainWindow(new DesktopPreferences(Path.Combine(h.Root, "neu")));
        // QueueLaunchFile is called before Show. Once shown, the window has filled the path,
        // chosen open mode and asks for the password.
        h.Window.QueueLaunchFile(h.Vault);
        h.Window.Show();
        Assert.Equal(h.Vault, h.Window.LocalPath.Text);
        Assert.True(h.Window.OpenMode.IsChecked);
        Assert.Equal("Tresordatei ausgewählt. Gib dein Masterpasswort ein.", h.Window.StatusLine.Text);
        h.Window.MasterPassword.Text = WindowHarness.Password;
        await h.Click(h.Window.AccessButton, () => h.Window.VaultPage.IsVisible);
        Assert.Equal("Tresor geöffnet.", h.Window.StatusLine.Text);
    }

    [AvaloniaFact]
    public async Task ChangesTheMasterPasswordAndAddsAKeyFile()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        const string next = "Neues-Pferd-Batterie-43";
        await h.Menu(w.ChangePasswordMenu, () => w.OwnedWindows.Count == 1);
        var boxes = WindowHarness.All<TextBox>(await h.Owned());
        boxes[0].Text = WindowHarness.Password;
        // Box 0 takes the current password, and boxes 1 and 2 take the new one and its repeat.
        boxes[1].Text = boxes[2].Text = next;
        await h.Press("Masterpasswort ändern", () => w.StatusLine.Text == "Tresor gespeichert. Du kannst das neue Masterpasswort jetzt nutzen.");

        var key = Path.Combine(h.Root, "tresor.pvkey");
        // The key file path is queued for the picker that the save-location button opens.
        Picker.Paths.Enqueue(key);
        await h.Menu(w.AddKeyFileMenu, () => w.OwnedWindows.Count == 1);
        WindowHarness.All<TextBox>(await h.Owned())[0].Text = next;
        await h.Press("Speicherort auswählen…", () => w.StatusLine.Text == "Tresor gespeichert.");
        // RequiresKeyFile reads the saved vault bytes, so the key-file requirement is recorded in
        // the file itself.
        Assert.True(VaultCipher.RequiresKeyFile(File.ReadAllBytes(h.Vault)));

        // Reopening needs both the new password and the key file.
        await h.LockAndOpenAsync(next, key);
        Assert.Equal("Tresor geöffnet.", w.StatusLine.Text);
    }

    [AvaloniaFact]
    public async Task RefusesASaveOverAVaultChangedInAnotherWindow()
    {
        using var h = await WindowHarness.CreateAsync();
        using var other = new WindowHarness();
        var second = other.Restart();
        second.OpenMode.IsChecked = true;
        second.LocalPath.Text = h.Vault;
        second.MasterPassword.Text = WindowHarness.Password;
        await other.Click(second.AccessButton, () => second.VaultPage.IsVisible);

        // The first window saves Bank, which changes the file that the second window opened.
        await h.AddWebsiteAsync("Bank");
        WindowHarness.Choose(second.NewEntryMenu.ItemsSource, "Webseite");
        second.EntryTitle.Text = "Mail";
        // The second window's save stops and opens a dialog instead of overwriting the file.
        await other.Click(second.SaveEntry, () => second.OwnedWindows.Count == 1);
        Assert.Equal("Speichern abgebrochen. Am Speicherort liegt ein anderer Tresorstand.", second.StatusLine.Text);
        // Zurück zum Entwurf closes the dialog and keeps the draft, which the cancel then
        // discards.
        await other.Press("Zurück zum Entwurf", () => second.OwnedWindows.Count == 0 && second.LockMenu.IsEnabled);
        await other.Click(second.CancelEntry, () => second.StatusLine.Text == "Änderungen verworfen.");

        await h.LockAndOpenAsync();
        // Only Bank is in the file, so the refused save wrote nothing.
        Assert.Equal(["Bank"], h.Titles);
    }

    [AvaloniaFact]
    public async Task LocksTheVaultOnceTheIdleDelayHasPassed()
    {
        using var h = await WindowHarness.CreateAsync();
        await h.SettingsAsync(settings => (settings.IdleLockEnabled.IsChecked, settings.IdleLockMinutes.Value) = (true, 1));

        // The last activity is set back past the delay; the window's own timer does the rest.
        var activeAt = typeof(MainWindow).GetField("activeAt", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Stopwatch timestamps count in Frequency units, so subtracting 61 × Frequency moves the
        // last activity 61 seconds back, one second past the one-minute delay.
        activeAt.SetValue(h.Window, Stopwatch.GetTimestamp() - 61 * Stopwatch.Frequency);
        await h.Until(() => h.Window.AccessPage.IsVisible);
        Assert.Equal("Tresor wegen Inaktivität gesperrt. Entsperre ihn erneut, um weiterzuarbeiten.", h.Window.StatusLine.Text);
    }
}
