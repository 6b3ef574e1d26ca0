using System.Collections.Immutable;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

/// <summary>Error paths of window jobs that once ended the program or a job the wrong way.</summary>
public class WindowMendTests
{
    private const string Password = "Korrekt-Pferd-Batterie-42";

    [AvaloniaFact]
    public async Task InputChecksEndInTheStatusLine()
    {
        using var folder = new TempFolder();
        var window = new MainWindow(new DesktopPreferences(folder.Root));
        window.Show();
        await CreateAsync(window, Path.Combine(folder.Root, "tresor.pvault"));
        // The mapping dialog that the CSV import opens after its file picker.
        var tooLong = new CsvTable(["title", "url"], [["Bank", new string('x', 5000)]]);
        var mapping = typeof(MainWindow).GetMethod("ShowImportMappingAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var shown = (Task)mapping.Invoke(window, [tooLong])!;
        Assert.Equal("Eine CSV-Zeile enthält einen Wert, der die maximale Feldlänge überschreitet.", window.StatusLine.Text);
        Assert.Single(window.OwnedWindows).Close();
        await shown;

        await MainWindowTests.Click(window, window.LockButton, () => window.AccessPage.IsVisible);
        window.OpenMode.IsChecked = true;
        window.LocalPath.Text = folder.File("kein-tresor.pvault", new byte[100]);
        window.MasterPassword.Text = Password;
        await MainWindowTests.Click(window, window.AccessButton, () => window.StatusLine.Text == "Die Datei ist kein gültiger Tresor oder überschreitet 16 MiB.");
    }

    [AvaloniaFact]
    public async Task KeyFileTypedAfterRemovingStillOpensAfterTheNextLock()
    {
        using var folder = new TempFolder();
        string vault = Path.Combine(folder.Root, "tresor.pvault"), key = Path.Combine(folder.Root, "tresor.pvkey");
        await KeyFile.CreateAsync(key);
        WriteVault(vault, VaultData.Empty, key);
        var window = new MainWindow(new DesktopPreferences(folder.Root));
        window.Show();
        window.LocalPath.Text = vault;
        await MainWindowTests.Click(window, window.ClearKeyButton, () => true);
        window.KeyPathInput.Text = key;
        window.MasterPassword.Text = Password;
        await MainWindowTests.Click(window, window.AccessButton, () => window.VaultPage.IsVisible);
        await MainWindowTests.Click(window, window.LockButton, () => window.AccessPage.IsVisible);

        Assert.Equal(key, window.KeyPathInput.Text);
        window.MasterPassword.Text = Password;
        await MainWindowTests.Click(window, window.AccessButton, () => window.VaultPage.IsVisible);
    }

    [AvaloniaFact]
    public async Task SettingsDialogOpensOneHelpWindowAndFlagsANumberFieldThatIsNoNumber()
    {
        using var folder = new TempFolder();
        var window = new MainWindow(new DesktopPreferences(folder.Root));
        window.Show();
        await CreateAsync(window, Path.Combine(folder.Root, "tresor.pvault"));
        window.SettingsMenu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var settings = Assert.IsType<SettingsWindow>(Assert.Single(window.OwnedWindows));

        settings.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Single(settings.OwnedWindows.OfType<HelpWindow>());

        var minutes = settings.FindControl<NumericUpDown>("ClipboardMinutes")!;
        minutes.GetVisualDescendants().OfType<TextBox>().First().Text = "abc";
        Assert.True(DataValidationErrors.GetHasErrors(minutes));
        minutes.Value = 5;
        Assert.False(DataValidationErrors.GetHasErrors(minutes));
    }

    [AvaloniaFact]
    public async Task BrowserFillAsksWhileTheWindowIsHiddenInTheTray()
    {
        using var folder = new TempFolder();
        var preferences = new DesktopPreferences(folder.Root);
        preferences.SetBrowserEnabled(true);
        var window = new MainWindow(preferences);
        window.Show();
        var bank = new Entry(Guid.NewGuid(), null, "Bank", "website", ImmutableDictionary<string, string>.Empty
            .Add("url", "https://bank.example/login").Add("username", "anna").Add("password", "geheim"), "");
        window.LocalPath.Text = WriteVault(Path.Combine(folder.Root, "tresor.pvault"), VaultData.Empty with { Entries = [bank] });
        window.MasterPassword.Text = Password;
        await MainWindowTests.Click(window, window.AccessButton, () => window.VaultPage.IsVisible);
        window.Hide(); // as the tray hides it
        var reply = window.ConfirmBrowserFillAsync("https://bank.example", CancellationToken.None);
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.IsVisible);
        var ask = Assert.Single(window.OwnedWindows);
        ask.GetVisualDescendants().OfType<Button>().Single(button => (string?)button.Content == "Ausfüllen erlauben").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(new BrowserMessaging.Reply("ok", "https://bank.example", "anna", "geheim"), await reply);
    }

    private static string WriteVault(string path, VaultData data, string? key = null)
    {
        using var cipher = VaultCipher.Create(Password, key is null ? null : File.ReadAllBytes(key));
        File.WriteAllBytes(path, cipher.Encrypt(data, key));
        return path;
    }

    internal static async Task CreateAsync(MainWindow window, string vault)
    {
        window.CreateMode.IsChecked = true;
        window.LocalPath.Text = vault;
        window.MasterPassword.Text = window.ConfirmPassword.Text = Password;
        await MainWindowTests.Click(window, window.AccessButton, () => window.VaultPage.IsVisible);
    }

    internal sealed class TempFolder : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("vault-window-").FullName;

        public string File(string name, byte[] bytes)
        {
            var path = Path.Combine(Root, name);
            System.IO.File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Dispose() => Directory.Delete(Root, true);
    }
}
