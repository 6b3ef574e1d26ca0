/*
 * Covers file traffic into and out of a vault window: an image and an attachment are imported and
 * exported again byte for byte, a CSV file is imported through the mapping dialog, the entries are
 * exported in three formats, and a PDF with an unreadable page is paged through. Paths for the
 * file pickers are queued in Picker.Paths, the storage provider registered in MainWindowTests,
 * before the click that needs them. Every file lives under h.Root. Most checks reopen the vault
 * with LockAndOpenAsync before reading results back.
 */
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
        // The image bytes are fixed in the test. The export is compared with this file on disk,
        // not with the string.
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
        // The status counts two files, the image and the attachment, even though the button
        // belongs to the image list.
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
        // The header row names the columns title, url, username and password, and two data rows
        // follow, so two entries are expected.
        File.WriteAllText(csv, "title,url,username,password\nMail,https://mail.example,anna,geheim-1\nBank,https://bank.example,ben,geheim-2\n");
        Picker.Paths.Enqueue(csv);
        await h.Menu(w.ImportMenu, () => w.OwnedWindows.Count == 1);
        // The import counts as finished only when both titles are listed and LockMenu is enabled.
        await h.Press("Importieren", () => h.Titles.Length == 2 && w.LockMenu.IsEnabled);

        await h.LockAndOpenAsync();
        // Order() sorts the titles, so the check does not depend on list order.
        Assert.Equal(["Bank", "Mail"], h.Titles.Order());
        w.EntryList.SelectedItem = w.EntryList.Items.OfType<Vault.Core.Entry>().Single(entry => entry.Title == "Mail");
        // Index 1 of the entry's text boxes holds the user name from the Mail row of the CSV.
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

        // Format indices 0, 1 and 2 select XML, CSV and PDF in the first ComboBox of the export
        // dialog.
        foreach (var (format, name) in new[] { (0, "export.xml"), (1, "export.csv"), (2, "export.pdf") })
        {
            // The status is cleared first because every pass waits for the same message. Without
            // clearing, the text from the previous format would already match.
            w.StatusLine.Text = "";
            await h.Menu(w.ExportMenu, () => w.OwnedWindows.Count == 1);
            WindowHarness.All<ComboBox>(await h.Owned())[0].SelectedIndex = format;
            Picker.Paths.Enqueue(Path.Combine(h.Root, name));
            await h.Press("Speicherort auswählen…", () => w.StatusLine.Text == "Ein Eintrag exportiert.");
        }
        Assert.Contains("Hausbank", File.ReadAllText(Path.Combine(h.Root, "export.xml")));
        Assert.Contains("https://bank.example", File.ReadAllText(Path.Combine(h.Root, "export.csv")));
        // The PDF is read back through EntryPdfRenderer at page 0. Only the page count and the
        // page text from the tuple are checked.
        var (_, pages, text, _) = EntryPdfRenderer.Render(File.ReadAllBytes(Path.Combine(h.Root, "export.pdf")), 0);
        Assert.True(pages > 0);
        Assert.Contains("Hausbank", text);
    }

    [AvaloniaFact]
    public async Task PdfPreviewTellsATextlessPageAndPagesPastAnUnreadableOne()
    {
        // Page 1 has no text layer; page 3 is counted but missing, so it cannot be opened.
        const string Pdf = "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n"
            + "2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R] /Count 3 >> endobj\n"
            + "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >> endobj\n"
            + "4 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 5 0 R /Resources << /Font << /F1 6 0 R >> >> >> endobj\n"
            + "5 0 obj << /Length 41 >> stream\nBT /F1 12 Tf 20 100 Td (Seite zwei) Tj ET\nendstream endobj\n"
            + "6 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n";
        // The preview needs no vault; the harness's window only serves the waits.
        using var h = new WindowHarness();
        h.Restart();
        var preview = new PdfPreviewWindow(new Vault.Core.VaultFile("scan.pdf", System.Text.Encoding.ASCII.GetBytes(Pdf)), _ => Task.FromResult(true));
        preview.Show();
        // Three pages are counted from the page tree. The first has no text, so the status says
        // so, CopyText is disabled and Next is enabled.
        await h.Until(() => preview.PageStatus.Text == "Seite 1 von 3 · Kein kopierbarer Text" && preview.Next.IsEnabled);
        Assert.False(preview.CopyText.IsEnabled);

        await h.Click(preview.Next, () => preview.PageStatus.Text == "Seite 2 von 3" && preview.CopyText.IsEnabled);
        // Page 3 is counted in /Count but not listed in /Kids, so it cannot be opened. The status
        // replaces the page number, and only Previous stays enabled.
        await h.Click(preview.Next, () => preview.PageStatus.Text == "Diese PDF-Seite konnte nicht geöffnet werden.");
        Assert.True(preview.Previous.IsEnabled && !preview.Next.IsEnabled && !preview.CopyText.IsEnabled);
        // Going back from the failed page shows page 2 again, so one bad page does not stop
        // navigation.
        await h.Click(preview.Previous, () => preview.PageStatus.Text == "Seite 2 von 3");
        preview.Close();
    }
}
