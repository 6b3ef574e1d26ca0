/*
 * Renders export entries as a multi-page A4 PDF through SkiaSharp, drawing text as real glyphs.
 * Write creates the PDF document and hands it to an instance whose Draw walks entries and fields.
 * Each text block is cleaned, split at line feeds, wrapped by binary-searched width measurement,
 * and drawn in runs that switch to a fallback font wherever the primary font lacks a glyph. Every
 * drawing method moves the shared cursor y on the current canvas, and EnsureSpace ends and starts
 * pages when that cursor would pass the bottom limit. StartPage must therefore run before any
 * drawing, and EndPage must run once after the last entry.
 */
using SkiaSharp;
using System.Globalization;
using System.Text;

namespace Vault.Desktop;

/// <summary>
/// Rendert den bereits autorisierten Klartextexport als originaltreue PDF-Datei.
/// </summary>
internal sealed class VaultPdfExport(SKDocument document) : IDisposable
{
    /* DIN A4 im Postscript-Maß. */
    private const float PageWidth  = 595.28f;
    private const float PageHeight = 841.89f;
    private const float Margin     = 43f;
    /// <summary>
    /// 595.28 - 2 * 43 = 509.28 points, used both as the rule width and as the wrap limit.
    /// </summary>
    private const float ContentWidth = PageWidth - 2 * Margin;

    private SKDocument? document = document;
    /* Schrift bleibt maschinenlesbar statt eines Rasterbildes. */
    private static readonly SKColor Ink = SKColor.Parse("#172139");
    private static readonly SKColor Muted = SKColor.Parse("#4B5971");
    private static readonly SKColor Accent = SKColor.Parse("#2E538D");
    private readonly SKPaint paint = new() { IsAntialias = true };
    private readonly SKTypeface regularFace = SKTypeface.FromFamilyName("sans-serif", SKFontStyle.Normal);
    private readonly SKTypeface boldFace = SKTypeface.FromFamilyName("sans-serif", SKFontStyle.Bold);
    /// <summary>
    /// A null value records that no system font matched, so the lookup is not repeated for that
    /// font and code point.
    /// </summary>
    private readonly Dictionary<(SKFont Font, int Codepoint), SKFont?> glyphFallback = [];
    private SKCanvas? canvas;
    /// <summary>
    /// Vertical position in points from the page top; it is reset to 71 on every new page.
    /// </summary>
    private float y;
    private int page;

    /// <summary>Schreibt die bereits autorisierten Einträge in den Stream.</summary>
    internal static void Write(Stream stream, IEnumerable<VaultEntryExport.ExportEntry> entries)
    {
        // CreatePdf can return null, which is turned into an IOException.
        using var document = SKDocument.CreatePdf(
            stream, new SKDocumentPdfMetadata { Title = "Belrenix – Tresorexport", Creator = "Belrenix" })
            ?? throw new IOException("Die PDF-Datei konnte nicht erstellt werden.");
        using var renderer = new VaultPdfExport(document);
        renderer.Draw(entries);
        // Close finalizes the PDF into the stream, so it follows Draw, whose closing EndPage
        // finished the last page.
        document.Close();
    }

    /// <summary>Zeichnet den Export; PDF-Seiten bleiben umbruchsicher gefüllt.</summary>
    private void Draw(IEnumerable<VaultEntryExport.ExportEntry> entries)
    {
        // These font instances also serve as keys in the fallback cache.
        using var titleFont = new SKFont(boldFace, 17f);
        using var body = new SKFont(regularFace, 10.5f);
        using var label = new SKFont(boldFace, 9.5f);
        StartPage();
        foreach (var entry in entries)
        {
            // Reserving 76 points keeps a title and its meta line from starting at the very bottom
            // of a page.
            EnsureSpace(76f);
            // A fresh page leaves y at 71, below 90, so the first entry on each page gets no
            // separator rule.
            if (y > Margin + 47f)
            {
                paint.Color = SKColor.Parse("#D9E2EF");
                canvas!.DrawRect(Margin, y, ContentWidth, .75f, paint);
                y += 14f;
            }
            DrawParagraph(entry.Title, titleFont, Ink);
            var category = entry.Category ?? "Ohne Kategorie";
            DrawParagraph(entry.TemplateName + "  ·  " + category + (entry.IsFavorite ? "  ·  Favorit" : ""), body, Muted);
            y += 6;
            foreach (var field in entry.Fields)
                DrawField(field.Label, field.Value, label, body);
            // Notes are skipped when null or empty, whereas an empty field value is still drawn,
            // as a dash.
            if (entry.Notes is { Length: > 0 } notes)
                DrawField("Notizen", notes, label, body);
            y += 11;
        }
        EndPage();
    }

    /// <summary>Ein beschriftetes, mehrzeiliges Klartextfeld mit Bindeabstand.</summary>
    private void DrawField(string label, string value, SKFont labelFont, SKFont body)
    {
        // Keeps a label together with at least one line of its value on the same page.
        EnsureSpace(labelFont.Spacing + body.Spacing + 9f);
        DrawParagraph(label, labelFont, Accent);
        DrawParagraph(value.Length == 0 ? "—" : value, body, Ink);
        y += 5;
    }

    /// <summary>Bricht umgebrochene Zeilen an Worteinheiten mit Skia-Messung um.</summary>
    private void DrawParagraph(string text, SKFont font, SKColor color)
    {
        using var lines = new StringReader(CleanText(text));
        for (string? paragraph = lines.ReadLine(); paragraph is not null; paragraph = lines.ReadLine())
        {
            // Blank lines still advance the cursor by one line height.
            if (paragraph.Length == 0) { DrawLine("".AsSpan(), font, color); continue; }
            // Element start indexes keep base characters and their combining marks on the same
            // line.
            var elements = StringInfo.ParseCombiningCharacters(paragraph);
            for (int start = 0; start < elements.Length;)
            {
                int fit = LastFittingElement(paragraph, elements, start, font);
                // When the line does not reach the paragraph end, it breaks after the last
                // whitespace element past the first one; without whitespace it breaks hard at fit.
                if (fit < elements.Length)
                    /* Bricht am Whitespace statt mitten durchs Wort zu trennen. */
                    for (int back = fit; back > start + 1; back--)
                        if (char.IsWhiteSpace(paragraph[elements[back - 1]])) { fit = back; break; }
                int to = fit == elements.Length ? paragraph.Length : elements[fit];
                // Trailing whitespace is trimmed before drawing, and the next line's leading
                // whitespace is skipped below.
                DrawLine(paragraph.AsSpan(elements[start], to - elements[start]).TrimEnd(), font, color);
                start = fit;
                while (start < elements.Length && char.IsWhiteSpace(paragraph[elements[start]])) start++;
            }
        }
    }

    /// <summary>Findet die längste passende Prefix-Länge; akzeptiert ein Element wenigstens.</summary>
    private int LastFittingElement(string paragraph, int[] elements, int start, SKFont font)
    {
        // Binary search over the end element, between start+1 and at most 256 elements further.
        // Starting fitting at low returns one element even when that element alone is wider than
        // the line. Example: ten elements that all fit converge on 10.
        int low = start + 1;
        int high = Math.Min(elements.Length, start + 256);
        int fitting = low;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            int to = mid == elements.Length ? paragraph.Length : elements[mid];
            // Measures through TextRuns without a canvas, so fallback glyph widths count too.
            if (TextRuns(paragraph.AsSpan(elements[start], to - elements[start]), font, null, 0, 0) <= ContentWidth)
            { fitting = mid; low = mid + 1; }
            else high = mid - 1;
        }
        return fitting;
    }

    private void DrawLine(ReadOnlySpan<char> line, SKFont font, SKColor color)
    {
        // Body text at 10.5 points advances 15.225 points; the baseline sits one font size below
        // y.
        float lineHeight = font.Size * 1.45f;
        EnsureSpace(lineHeight);
        paint.Color = color;
        TextRuns(line, font, canvas!, Margin, y + font.Size);
        y += lineHeight;
    }

    /// <summary>Misst oder zeichnet Textsequenzen einer Schrift, fängt fehlende Glyphen ab.</summary>
    private float TextRuns(ReadOnlySpan<char> line, SKFont primary, SKCanvas? target, float x, float baseline)
    {
        int offset = 0;
        int runStart = 0;
        float width = 0;
        var active = primary;
        // Consecutive runes that resolve to the same font form one run, which is flushed when the
        // font changes. Offsets count UTF-16 units, because the runs are slices of the span.
        foreach (var rune in line.EnumerateRunes())
        {
            var font = FontFor(primary, rune.Value);
            if (!ReferenceEquals(font, active))
            {
                // Each run starts at x plus the width measured so far.
                width += DrawRun(line[runStart..offset], active, target, x + width, baseline);
                runStart = offset;
                active = font;
            }
            offset += rune.Utf16SequenceLength;
        }
        return width + DrawRun(line[runStart..], active, target, x + width, baseline);
    }

    private float DrawRun(ReadOnlySpan<char> run, SKFont font, SKCanvas? target, float x, float baseline)
    {
        if (run.IsEmpty) return 0;
        // With a null target the run is only measured.
        target?.DrawText(run.ToString(), x, baseline, SKTextAlign.Left, font, paint);
        return font.MeasureText(run);
    }

    /// <summary>
    /// Liefert die passende Glyph liefernde Schrift für einen Klartexteintrag zurück.
    /// </summary>
    private SKFont FontFor(SKFont primary, int codepoint)
    {
        // Glyph 0 means the font has no glyph for this code point.
        if (primary.GetGlyph(codepoint) != 0) return primary;
        var key = (primary, codepoint);
        if (!glyphFallback.TryGetValue(key, out var fallback))
        {
            using var match = SKFontManager.Default.MatchCharacter(codepoint);
            fallback = match is null ? null : new SKFont(match, primary.Size);
            glyphFallback[key] = fallback;
        }
        // Without a matching system font the primary font draws the character anyway.
        return fallback ?? primary;
    }

    private void StartPage()
    {
        canvas = document!.BeginPage(PageWidth, PageHeight);
        page++;
        using var header = new SKFont(boldFace, 10f);
        paint.Color = Accent;
        // The header baseline sits just above the top margin, with the rule 9 points below it.
        canvas.DrawText("BELRENIX  /  TRESOREXPORT", Margin, Margin - 2, SKTextAlign.Left, header, paint);
        paint.Color = SKColor.Parse("#DBE4F1");
        canvas.DrawRect(Margin, Margin + 9, ContentWidth, 1, paint);
        y = Margin + 28;
    }

    private void EndPage()
    {
        using var footer = new SKFont(regularFace, 9f);
        paint.Color = Muted;
        // Right-aligned footer with the running page number.
        canvas!.DrawText($"Seite {page}", PageWidth - Margin, PageHeight - 28, SKTextAlign.Right, footer, paint);
        document!.EndPage();
        // Cleared so nothing draws on the canvas after its page has ended.
        canvas = null;
    }

    private void EnsureSpace(float height)
    {
        // The bottom limit is 841.89 - 52 = 789.89; for example, a 15.225-point line at y = 780
        // reaches 795.2 and moves to a new page.
        if (y + height <= PageHeight - 52) return;
        EndPage(); StartPage();
    }

    private static string CleanText(string text)
    {
        /* Steuerzeichen des Textfeldes würden sonst als PDF-Leer- oder Steuerzeichen
           in die Geometrie gelangen; sichtbare Zeichen (inkl. Umbruch) bleiben erhalten. */
        var builder = new StringBuilder(text.Length);
        // CRLF is converted first, so a lone CR then becomes a single LF rather than a pair.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var character in normalized)
        {
            // Tabs become four spaces; other control characters except LF become a replacement
            // character.
            if (character == '\t') builder.Append("    ");
            else builder.Append(char.IsControl(character) && character != '\n' ? '�' : character);
        }
        return builder.ToString();
    }

    public void Dispose()
    {
        // Disposes the cached fallback fonts, both typefaces and the paint; the document belongs
        // to the using in Write.
        foreach (var fallback in glyphFallback.Values) fallback?.Dispose();
        regularFace?.Dispose();
        boldFace?.Dispose();
        paint.Dispose();
    }
}
