/*
 * Checks two password tools: the password check dialog, which lists entries that share a password
 * or use a weak one, and the generator flyout in a website entry's fields. Entries are added
 * through AddWebsiteAsync, and results are read from controls found in the owned window or in the
 * flyout content.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Vault.Tests.Desktop;

public class PasswordJobTests
{
    [AvaloniaFact]
    public async Task PasswordCheckListsReusedAndWeakPasswords()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        foreach (var (title, password) in new[] { ("Mail", "qT7#vL9!xR2@mZ"), ("Bank", "qT7#vL9!xR2@mZ"), ("Forum", "1234"), ("Shop", "Wk4$pN8&yC3%hJ") })
            await h.AddWebsiteAsync(title, password);
        await h.Menu(w.PasswordCheckMenu, () => w.OwnedWindows.Count == 1);
        var findings = WindowHarness.All<ListBox>(await h.Owned())[0].Items.Select(item => item!.ToString());
        // Both reuse findings come before the weak one. Within the reused pair, Bank comes before
        // Mail even though Mail was added first. The distinct Shop password is not listed.
        Assert.Equal(["Bank · Passwort (2-mal verwendet)", "Mail · Passwort (2-mal verwendet)", "Forum · Passwort (schwach)"], findings);
    }

    [AvaloniaFact]
    public async Task GeneratorFillsThePasswordFieldOrAsksForACharacterKind()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Webseite");
        var password = WindowHarness.All<TextBox>(w.EntryFields)[2];
        var generate = WindowHarness.Button(w.EntryFields, "Passwort generieren…");
        generate.Flyout!.ShowAt(generate);
        var panel = (Control)((Flyout)generate.Flyout).Content!;
        var kinds = WindowHarness.All<CheckBox>(panel);
        // With every character kind unchecked, the panel shows its hint text.
        foreach (var kind in kinds) kind.IsChecked = false;
        Assert.True(WindowHarness.All<TextBlock>(panel).Single(text => text.Text == "Wähle mindestens eine Zeichenart.").IsVisible);

        // A length of 17 with only digits checked must put exactly 17 digits into the password
        // box, which is index 2 of the website fields.
        WindowHarness.All<NumericUpDown>(panel)[0].Value = 17;
        kinds.Single(kind => kind.Content as string == "Zahlen").IsChecked = true;
        WindowHarness.Tap(WindowHarness.Button(panel, "Generieren und einsetzen"));
        Assert.Matches("^[0-9]{17}$", password.Text);
    }
}
