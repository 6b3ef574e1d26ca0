/*
 * Drives a headless main window through error paths and checks that each ends in a message or a
 * dialog state, not a crash. The harness clicks controls, queues picker paths and waits on a
 * visible condition after every step. WriteVault writes a vault file directly with the harness
 * password, optionally bound to a key file, so a test can begin at the access page.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

/// <summary>Error paths of window jobs that once ended the program or a job the wrong way.</summary>
public class WindowMendTests
{
    [AvaloniaFact]
    public async Task InputChecksEndInTheStatusLine()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        var csv = Path.Combine(h.Root, "liste.csv");
        // The second row has one column under a two-column header, so import stops in the status
        // line without opening a dialog.
        File.WriteAllText(csv, "title,url\nBank\n");
        Picker.Paths.Enqueue(csv);
        await h.Menu(w.ImportMenu, () => w.StatusLine.Text == "In der CSV-Datei haben Zeilen unterschiedlich viele Spalten.");

        // A value over the field limit is told in the mapping dialog, with nothing to import until that column is skipped.
        File.WriteAllText(csv, "title,url\nBank," + new string('x', 5000) + "\n");
        Picker.Paths.Enqueue(csv);
        w.StatusLine.Text = "";
        await h.Menu(w.ImportMenu, () => w.OwnedWindows.Count == 1);
        var dialog = w.OwnedWindows[0];
        var import = WindowHarness.Button(dialog, "Importieren");
        Assert.Contains("Eine CSV-Zeile enthält einen Wert, der die maximale Feldlänge überschreitet.", WindowHarness.All<TextBlock>(dialog).Select(text => text.Text));
        Assert.False(import.IsEnabled);
        // Index 0 on the second column's combo box is taken here as skipping the url column. The
        // status line stays empty because the dialog showed the problem.
        WindowHarness.All<ComboBox>(dialog)[1].SelectedIndex = 0;
        Assert.Contains("1 Zeilen · 1 importierbar · 0 mögliche Duplikate", WindowHarness.All<TextBlock>(dialog).Select(text => text.Text));
        Assert.True(import.IsEnabled);
        Assert.Equal("", w.StatusLine.Text);
        dialog.Close();
        Dispatcher.UIThread.RunJobs();

        await h.Click(w.LockButton, () => w.AccessPage.IsVisible);
        // A hundred zero bytes are not a valid vault, so opening must report this in the status
        // line.
        File.WriteAllBytes(h.Vault, new byte[100]);
        w.LocalPath.Text = h.Vault;
        w.MasterPassword.Text = WindowHarness.Password;
        await h.Click(w.AccessButton, () => w.StatusLine.Text == "Die Datei ist kein gültiger Tresor oder überschreitet 16 MiB.");
    }

    [AvaloniaFact]
    public async Task KeyFileTypedAfterRemovingStillOpensAfterTheNextLock()
    {
        using var h = new WindowHarness();
        var key = Path.Combine(h.Root, "tresor.pvkey");
        await KeyFile.CreateAsync(key);
        WriteVault(h.Vault, VaultData.Empty, key);
        var w = h.Restart();
        w.LocalPath.Text = h.Vault;
        // Clearing the key first and then typing a path checks that the typed path survives the
        // lock and is reused.
        await h.Click(w.ClearKeyButton, () => true);
        w.KeyPathInput.Text = key;
        w.MasterPassword.Text = WindowHarness.Password;
        await h.Click(w.AccessButton, () => w.VaultPage.IsVisible);
        await h.Click(w.LockButton, () => w.AccessPage.IsVisible);

        Assert.Equal(key, w.KeyPathInput.Text);
        w.MasterPassword.Text = WindowHarness.Password;
        await h.Click(w.AccessButton, () => w.VaultPage.IsVisible);
    }

    [AvaloniaFact]
    public async Task SettingsDialogOpensOneHelpWindowAndFlagsANumberFieldThatIsNoNumber()
    {
        using var h = await WindowHarness.CreateAsync();
        await h.Menu(h.Window.SettingsMenu, () => h.Window.OwnedWindows.Count == 1);
        var settings = Assert.IsType<SettingsWindow>(await h.Owned());

        // F1 in the settings window must open exactly one help window that it owns.
        settings.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Single(settings.OwnedWindows.OfType<HelpWindow>());

        var minutes = settings.FindControl<NumericUpDown>("ClipboardMinutes")!;
        // Typing into the inner text box goes around Value, so the text "abc" must flag an error
        // until a number is set.
        minutes.GetVisualDescendants().OfType<TextBox>().First().Text = "abc";
        Assert.True(DataValidationErrors.GetHasErrors(minutes));
        minutes.Value = 5;
        Assert.False(DataValidationErrors.GetHasErrors(minutes));
    }

    internal static void WriteVault(string path, VaultData data, string? key = null)
    {
        // With no key path the cipher uses the password alone; the path is also handed to Encrypt.
        using var cipher = VaultCipher.Create(WindowHarness.Password, key is null ? null : File.ReadAllBytes(key));
        File.WriteAllBytes(path, cipher.Encrypt(data, key));
    }
}
