/*
 * Covers window tools outside the entry editor: quick access copying a password, the clipboard
 * timeout kept in settings, the on-screen keyboard, the theme switch and the help search.
 * TwoEntriesAsync prepares the vault the first two tests share. Tests that need no vault build a
 * WindowHarness and get a window from Restart.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class ToolJobTests
{
    /// <summary>A vault with the entries Mail and Bank, each with a password; Bank stays selected.</summary>
    private static async Task<WindowHarness> TwoEntriesAsync()
    {
        var h = await WindowHarness.CreateAsync();
        foreach (var (title, password) in new[] { ("Mail", "geheim-1"), ("Bank", "geheim-2") })
            await h.AddWebsiteAsync(title, password);
        return h;
    }

    [AvaloniaFact]
    public async Task QuickAccessFindsAnEntryAndCopiesItsPassword()
    {
        using var h = await TwoEntriesAsync();
        var w = h.Window;
        await h.Menu(w.QuickAccessMenu, () => w.OwnedWindows.Count == 1);
        var quick = await h.Owned();
        WindowHarness.All<TextBox>(quick)[0].Text = "Bank";
        // Waits until the filter leaves one row, so Kopieren acts on Bank.
        await h.Until(() => WindowHarness.All<ListBox>(quick)[0].ItemCount == 1);
        await h.Press("Kopieren", () => w.StatusLine.Text!.StartsWith("Kopiert."));
        // The clipboard must hold Bank's password, not Mail's.
        Assert.Equal("geheim-2", await w.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task SettingsKeepTheClipboardMinutes()
    {
        using var h = await TwoEntriesAsync();
        await h.SettingsAsync(settings => (settings.ClipboardTimed.IsChecked, settings.ClipboardMinutes.Value) = (true, 7));

        // The status names the chosen minutes, so the same text after a restart shows that the
        // setting was stored.
        const string copied = "Kopiert. Belrenix leert unveränderten Inhalt nach 7 Min.";
        var copy = () => WindowHarness.Tap(WindowHarness.Button(h.Window.EntryFields, "Kopieren"));
        copy();
        await h.Until(() => h.Window.StatusLine.Text == copied);
        h.Restart();
        await h.OpenAsync();
        // After reopening, an entry must be selected again before its Kopieren button can be found
        // in EntryFields.
        h.Window.EntryList.SelectedIndex = 0;
        copy();
        await h.Until(() => h.Window.StatusLine.Text == copied);
    }

    [AvaloniaFact]
    public void OnScreenKeyboardTypesIntoTheFocusedField()
    {
        using var h = new WindowHarness();
        var w = h.Restart();
        w.LocalPath.Text = "";
        // The field is focused first, because the keys type into the focused field.
        w.LocalPath.Focus();
        WindowHarness.Tap(w.HeaderKeyboard);
        // The key panel is the content of the flyout attached to the header button with
        // FlyoutBase, not of a Flyout property.
        var keys = (Control)((Flyout)FlyoutBase.GetAttachedFlyout(w.HeaderKeyboard)!).Content!;
        WindowHarness.Tap(WindowHarness.Button(keys, "q"));
        WindowHarness.Tap(WindowHarness.Button(keys, "7"));
        Assert.Equal("q7", w.LocalPath.Text);
    }

    [AvaloniaFact]
    public void ThemeIsKeptAfterARestart()
    {
        using var h = new WindowHarness();
        // Unchecking the switch selects the light theme at once, and after Restart the new
        // window's switch starts unchecked.
        h.Restart().ThemeSwitch.IsChecked = false;
        Assert.Equal(ThemeVariant.Light, Application.Current!.ActualThemeVariant);
        Assert.False(h.Restart().ThemeSwitch.IsChecked);
        h.Window.ThemeSwitch.IsChecked = true;
        Assert.Equal(ThemeVariant.Dark, Application.Current.ActualThemeVariant);
    }

    [AvaloniaFact]
    public async Task HelpSearchFindsATopicOrSaysThereIsNone()
    {
        using var h = new WindowHarness();
        var w = h.Restart();
        w.GetLogicalDescendants().OfType<MenuItem>().Single(item => item.Header as string == "Hilfe anzeigen")
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        var help = (HelpWindow)await h.Owned();
        help.HelpSearch.Text = "Papierkorb";
        // Papierkorb must match some topics but not all of them, and the selected match is the one
        // shown.
        await h.Until(() => help.HelpTopics.ItemCount > 0 && help.HelpTopics.ItemCount < HelpContent.Topics.Count());
        Assert.Equal(((HelpContent.Topic)help.HelpTopics.SelectedItem!).Title, help.TopicTitle.Text);
        help.HelpSearch.Text = "Quastenflosser";
        // A word with no match shows this title rather than an empty view.
        await h.Until(() => help.TopicTitle.Text == "Keine passenden Themen");
        help.Close();
    }
}
