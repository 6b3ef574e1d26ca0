/*
 * Registers the headless Avalonia test application for the whole assembly and takes one local
 * vault through create, lock, a wrong password, a lockout and a successful open. BuildAvaloniaApp
 * is found through the assembly attribute and installs Picker as the storage provider factory, so
 * file pickers go through it. Click and Until are the polling helpers: they wait in 50 ms steps
 * for up to 30 seconds and report the status line if they give up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Vault.Desktop;

[assembly: AvaloniaTestApplication(typeof(Vault.Tests.Desktop.MainWindowTests))]

namespace Vault.Tests.Desktop;

public class MainWindowTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With<Avalonia.Controls.Platform.IStorageProviderFactory>(new Picker());

    [AvaloniaFact]
    public async Task CreatesLocksAndOpensALocalVault()
    {
        var root = Directory.CreateTempSubdirectory("vault-window-").FullName;
        try
        {
            var vault = Path.Combine(root, "tresor.pvault");
            var window = new MainWindow(new DesktopPreferences(root));
            window.Show();

            window.CreateMode.IsChecked = true;
            window.LocalPath.Text = vault;
            window.MasterPassword.Text = window.ConfirmPassword.Text = "Korrekt-Pferd-Batterie-42";
            await Click(window, window.AccessButton, () => window.VaultPage.IsVisible);
            Assert.True(File.Exists(vault));

            await Click(window, window.LockButton, () => window.AccessPage.IsVisible);
            Assert.Equal("Tresor geschlossen.", window.StatusLine.Text);

            window.OpenMode.IsChecked = true;
            window.LocalPath.Text = vault;
            window.MasterPassword.Text = "falsches-passwort";
            // A wrong password only sets the status and leaves the access page in place.
            await Click(window, window.AccessButton, () => window.StatusLine.Text == "Masterpasswort oder Schlüsseldatei ist falsch.");
            window.MasterPassword.Text = "Korrekt-Pferd-Batterie-42";
            // Right after a failed attempt, even the correct password is refused for a while.
            await Click(window, window.AccessButton, () => window.StatusLine.Text!.StartsWith("Zu viele Versuche."));
            Assert.False(window.VaultPage.IsVisible);

            // The test waits one second and then expects the retry to succeed, so the lockout
            // after one wrong password must end within that time.
            await Task.Delay(1000);
            await Click(window, window.AccessButton, () => window.VaultPage.IsVisible);
            Assert.Equal("Tresor geöffnet.", window.StatusLine.Text);
            Assert.True(window.LockMenu.IsEnabled);
            window.Close();
        }
        finally { Directory.Delete(root, true); }
    }

    internal static async Task Click(MainWindow window, Button button, Func<bool> done)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(window, done);
    }

    internal static async Task Until(MainWindow window, Func<bool> done)
    {
        // done is checked before each wait, so a condition that is already true returns at once.
        // The assert fails when waited reaches 30 000, which is after 600 waits of 50 ms.
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 30_000, "Timed out; status: " + window.StatusLine.Text);
            await Task.Delay(50);
        }
    }
}
