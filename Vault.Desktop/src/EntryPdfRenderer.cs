using Avalonia.Media.Imaging;

namespace Vault.Desktop;

internal static partial class EntryPdfRenderer
{
    /// <summary>
    /// Renders one page of the PDF held in memory and reads its text. Every failure, from a
    /// missing PDFium library to a password-protected or broken document, is a
    /// PdfUnsupportedException whose message the preview shows.
    /// </summary>
    internal static unsafe (Bitmap? bitmap, int total, string text, bool truncated) Render(
        ReadOnlyMemory<byte> bytes, int pageIndex)
    {
        try
        {
            lock (Gate)
            {
                if (!initialized)
                {
                    FPDF_InitLibrary();
                    initialized = true;
                }
                // PDFium reads the bytes in place, so they stay pinned until the document is
                // closed.
                fixed (byte* data = bytes.Span)
                {
                    var document = FPDF_LoadMemDocument64((nint)data, (nuint)bytes.Length, 0);
                    if (document == 0)
                        throw new PdfUnsupportedException(FPDF_GetLastError() == PasswordRequired
                            ? "Diese PDF ist passwortgeschützt. Exportiere sie, um sie in einem PDF-Programm zu öffnen."
                            : "Diese PDF konnte nicht geöffnet werden.");
                    try
                    {
                        var total = FPDF_GetPageCount(document);
                        if (total <= 0)
                            throw new PdfUnsupportedException("Diese PDF enthält keine Seiten.");
                        var (image, text, truncated) = RenderPage(document, pageIndex);
                        return (image, total, text, truncated);
                    }
                    finally { FPDF_CloseDocument(document); }
                }
            }
        }
        catch (InvalidDataException error)
        {
            throw new PdfUnsupportedException(error.Message);
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            throw new PdfUnsupportedException("Die PDF-Vorschau ist auf diesem System nicht verfügbar.");
        }
    }
}

/// <summary>A PDF the preview cannot show; the message says why.</summary>
internal sealed class PdfUnsupportedException(string message) : Exception(message);
