/*
 * Checks that the template editor refuses to save a template without a name, and that a named
 * template with one text field survives a restart and can seed a new entry.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class TemplateJobTests
{
    [AvaloniaFact]
    public async Task RefusesANamelessTemplateAndMakesAnEntryFromASavedOne()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        await h.Menu(w.TemplatesMenu, () => w.TemplateEditorHost.IsVisible);
        var editor = (TemplateEditorPane)w.TemplateEditorHost.Content!;
        WindowHarness.Tap(WindowHarness.Button(editor.FieldTypes, "Text"));
        WindowHarness.All<TextBox>(editor.FieldsList)[0].Text = "Admin-PIN";
        WindowHarness.Tap(editor.SaveTemplate);
        // A field label alone is not enough. The error message also states the 100-character limit
        // on the name.
        await h.Until(() => editor.EditorStatus.Text == "Gib jeder Vorlage einen Namen mit höchstens 100 Zeichen.");

        editor.TemplateName.Text = "Router";
        // Typing a name clears the message before the save is tried again.
        await h.Until(() => editor.EditorStatus.Text == "");
        await h.Click(editor.SaveTemplate, () => w.StatusLine.Text == "Vorlagenbibliothek gespeichert.");
        // w is reassigned because Restart returns a new MainWindow.
        w = h.Restart();
        await h.OpenAsync();
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Aus eigener Vorlage…");
        await h.Press("Weiter", () => WindowHarness.All<TextBlock>(w.EntryFields).Any(label => label.Text == "Admin-PIN"));
    }
}
