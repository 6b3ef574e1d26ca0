using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class FileJobTests
{
    [AvaloniaFact]
    public async Task ImportsSavesAndExportsAnImageAndAnAttachment()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        var image = Path.Combine(h.Root, "bild.png");
        var attachment = Path.Combine(h.Root, "vertrag.txt");
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        File.WriteAllText(attachment, "Vertragsnummer 12345");
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Webseite");
        w.EntryTitle.Text = "Ausweis";
        Picker.Paths.Enqueue(image);
        await h.Click(w.ImportEntryImage, () => w.EntryImages.ItemCount == 1);
        Picker.Paths.Enqueue(attachment);
        await h.Click(w.ImportEntryAttachment, () => w.EntryAttachments.ItemCount == 1);
        await h.Saved(() => WindowHarness.Tap(w.SaveEntry));

        await h.LockAndOpenAsync();
        w.EntryList.SelectedIndex = 0;
        var folder = Directory.CreateDirectory(Path.Combine(h.Root, "export")).FullName;
        Picker.Paths.Enqueue(folder);
        await h.Click(w.ExportAllFromImages, () => w.StatusLine.Text == "2 Dateien unverschlüsselt exportiert.");
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(Path.Combine(folder, "bild.png")));
        Assert.Equal(File.ReadAllBytes(attachment), File.ReadAllBytes(Path.Combine(folder, "vertrag.txt")));
    }

    [AvaloniaFact]
    public async Task ImportsACsvFileThroughTheMappingDialog()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        var csv = Path.Combine(h.Root, "liste.csv");
        File.WriteAllText(csv, "title,url,username,password\nMail,https://mail.example,anna,geheim-1\nBank,https://bank.example,ben,geheim-2\n");
        Picker.Paths.Enqueue(csv);
        await h.Menu(w.ImportMenu, () => w.OwnedWindows.Count == 1);
        await h.Press("Importieren", () => h.Titles.Length == 2 && w.LockMenu.IsEnabled);

        await h.LockAndOpenAsync();
        Assert.Equal(["Bank", "Mail"], h.Titles.Order());
        w.EntryList.SelectedItem = w.EntryList.Items.OfType<Vault.Core.Entry>().Single(entry => entry.Title == "Mail");
        Assert.Equal("anna", WindowHarness.All<TextBox>(w.EntryFields)[1].Text);
    }

    [AvaloniaFact]
    public async Task ExportsTheEntriesAsXmlCsvAndPdf()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Webseite");
        w.EntryTitle.Text = "Hausbank";
        WindowHarness.All<TextBox>(w.EntryFields)[0].Text = "https://bank.example";
        await h.Click(w.SaveEntry, () => h.Titles.Length == 1);

        foreach (var (format, name) in new[] { (0, "export.xml"), (1, "export.csv"), (2, "export.pdf") })
        {
            w.StatusLine.Text = "";
            await h.Menu(w.ExportMenu, () => w.OwnedWindows.Count == 1);
            WindowHarness.All<ComboBox>(await h.Owned())[0].SelectedIndex = format;
            Picker.Paths.Enqueue(Path.Combine(h.Root, name));
            await h.Press("Speicherort auswählen…", () => w.StatusLine.Text == "Ein Eintrag exportiert.");
        }
        Assert.Contains("Hausbank", File.ReadAllText(Path.Combine(h.Root, "export.xml")));
        Assert.Contains("https://bank.example", File.ReadAllText(Path.Combine(h.Root, "export.csv")));
        var (_, pages, text, _) = EntryPdfRenderer.Render(File.ReadAllBytes(Path.Combine(h.Root, "export.pdf")), 0);
        Assert.True(pages > 0);
        Assert.Contains("Hausbank", text);
    }
}
