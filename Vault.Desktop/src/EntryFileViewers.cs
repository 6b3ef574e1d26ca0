/*
 * Turns vault attachments into Avalonia bitmaps for on-screen preview. Images are checked, decoded
 * by Skia into premultiplied BGRA and shrunk so the long side is at most 1400 pixels. PDF pages
 * are drawn by native PDFium into an opaque white BGRA bitmap, always scaled so the long side is
 * 1800 pixels. Each PDF page also yields up to 262,144 UTF-16 characters of text with a truncation
 * flag. Every failure surfaces as an InvalidDataException whose German message is meant for the
 * user.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using Vault.Core;

namespace Vault.Desktop;

internal static class EntryImageDecoder
{
    /// <summary>
    /// MaxPixels caps width times height before any pixel memory is allocated, and PreviewSide is
    /// the longest edge a preview may have.
    /// </summary>
    const int MaxPixels = 24_000_000, PreviewSide = 1400;

    /// <summary>
    /// Runs the full decode, including the pixel copy, and discards the result. Passing means
    /// Preview will not fail on format, size or corrupt data.
    /// </summary>
    internal static void Validate(VaultImage image)
    {
        using var bitmap = Decode(image);
    }

    internal static Bitmap Preview(VaultImage image)
    {
        using var decoded = Decode(image);
        // A 4000x3000 image gets 1400/4000 = 0.35 and becomes 1400x1050. An 800x600 image gets
        // min(1, 1.75) = 1 and is not resized, so small images are never enlarged.
        var scale = Math.Min(1, PreviewSide / (double)Math.Max(decoded.Width, decoded.Height));
        using var preview = scale < 1
            ? decoded.Resize(new SKImageInfo(Math.Max(1, (int)(decoded.Width * scale)),
                Math.Max(1, (int)(decoded.Height * scale)), decoded.ColorType, decoded.AlphaType),
                new SKSamplingOptions(SKFilterMode.Linear))
            : null;
        // Resize returns null when it cannot scale, so a null preview is only an error when a
        // resize was actually requested.
        if (scale < 1 && preview is null)
            throw new InvalidDataException("Die Bildvorschau konnte nicht verkleinert werden.");
        var pixels = preview ?? decoded;
        // The format arguments match Decode's Bgra8888/Premul target, and RowBytes carries Skia's
        // real stride.
        return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, pixels.GetPixels(),
            new PixelSize(pixels.Width, pixels.Height), new Vector(96, 96), pixels.RowBytes);
    }

    /// <summary>
    /// Decode checks in order: size and type through IsValid, then Skia's detected format, then
    /// dimensions, and only then the pixel copy. Cheap checks therefore reject bad input before any
    /// large allocation.
    /// </summary>
    static SKBitmap Decode(VaultImage image)
    {
        if (!image.IsValid())
            throw new InvalidDataException("Wähle ein PNG-, JPEG- oder WebP-Bild mit bis zu 5 MiB.");
        using var data = SKData.CreateCopy(image.Bytes.Span);
        using var codec = SKCodec.Create(data);
        // Keep Skia's real decoder choice; extensions and MIME strings never
        // decide whether the bytes are rendered.
        if (codec?.EncodedFormat is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Webp))
            throw new InvalidDataException("Die Datei konnte nicht als PNG, JPEG oder WebP gelesen werden.");
        // Reject before Skia allocates rows proportional to a hostile width.
        if (codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
            (long)codec.Info.Width * codec.Info.Height > MaxPixels)
            throw new InvalidDataException("Das Bild darf höchstens 24 Megapixel haben.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        if (codec.GetPixels(info, bitmap.GetPixels()) != SKCodecResult.Success)
        {
            // The caller never receives this bitmap, so it must be released here.
            bitmap.Dispose();
            throw new InvalidDataException("Das Bild ist beschädigt oder unvollständig.");
        }
        return bitmap;
    }
}

// PDFium stays native: .NET never parses the PDF format or font programs.
// PDFium is not thread-safe, so its calls share one process-wide lock.
internal static partial class EntryPdfRenderer
{
    /// <summary>
    /// RenderAnnotations (1) and LimitImageCache (512) are OR-ed together as the flags argument of
    /// FPDF_RenderPageBitmap.
    /// </summary>
    const int LongSidePixels = 1800, MaxPageTextLength = 262_144, RenderAnnotations = 1,
        LimitImageCache = 512, PasswordRequired = 4;
    /// <summary>
    /// The runtime resolves this name to the platform's native file, such as pdfium.dll or
    /// libpdfium.so.
    /// </summary>
    const string Library = "pdfium";
    static readonly object Gate = new();
    static bool initialized;

    [DllImport(Library, ExactSpelling = true)]
    static extern void FPDF_InitLibrary();

    [DllImport(Library, ExactSpelling = true)]
    static extern nint FPDF_LoadMemDocument64(nint bytes, nuint count, nint password);

    [DllImport(Library, ExactSpelling = true)]
    static extern uint FPDF_GetLastError();

    [DllImport(Library, ExactSpelling = true)]
    static extern int FPDF_GetPageCount(nint document);

    [DllImport(Library, ExactSpelling = true)]
    static extern void FPDF_CloseDocument(nint document);

    [DllImport(Library, ExactSpelling = true)]
    static extern nint FPDF_LoadPage(nint document, int index);

    [DllImport(Library, ExactSpelling = true)]
    static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Library, ExactSpelling = true)]
    static extern float FPDF_GetPageHeightF(nint page);

    [DllImport(Library, ExactSpelling = true)]
    static extern int FPDF_GetPageBoundingBox(nint page, out PageBounds bounds);

    [DllImport(Library, ExactSpelling = true)]
    static extern void FPDF_ClosePage(nint page);

    [DllImport(Library, ExactSpelling = true)]
    static extern nint FPDFBitmap_Create(int width, int height, int alpha);

    [DllImport(Library, ExactSpelling = true)]
    static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Library, ExactSpelling = true)]
    static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int left, int top, int width, int height, int rotation, int flags);

    [DllImport(Library, ExactSpelling = true)]
    static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport(Library, ExactSpelling = true)]
    static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport(Library, ExactSpelling = true)]
    static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Library, ExactSpelling = true)]
    static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Library, ExactSpelling = true)]
    static extern unsafe int FPDFText_GetBoundedText(nint textPage, double left, double top, double right, double bottom, char* buffer, int length);

    [DllImport(Library, ExactSpelling = true)]
    static extern void FPDFText_ClosePage(nint textPage);

    /// <summary>
    /// The caller keeps ownership of the document handle. The page handle is always closed, even
    /// when text extraction or rendering throws. Text is read before the image is rendered.
    /// </summary>
    static (Bitmap Image, string Text, bool Truncated) RenderPage(nint document, int pageIndex)
    {
        var page = FPDF_LoadPage(document, pageIndex);
        if (page == 0)
            throw new InvalidDataException("Diese PDF-Seite konnte nicht geöffnet werden.");
        try
        {
            var (text, truncated) = ReadPageText(page);
            return (RenderPageImage(page), text, truncated);
        }
        finally { FPDF_ClosePage(page); }
    }

    static Bitmap RenderPageImage(nint page)
    {
        var width = FPDF_GetPageWidthF(page);
        var height = FPDF_GetPageHeightF(page);
        if (width <= 0 || height <= 0 || !float.IsFinite(width) || !float.IsFinite(height))
            throw new InvalidDataException("Die PDF-Seite hat ungültige Abmessungen.");
        // A US Letter page of 612x792 points gets 1800/792 ≈ 2.27 and renders at 1391x1800. Small
        // pages are enlarged as well as large ones reduced.
        var scale = LongSidePixels / (double)Math.Max(width, height);
        var size = new PixelSize(Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)));
        // The 1 requests an alpha channel, so the buffer is four bytes per pixel and matches
        // Bgra8888.
        var bitmap = FPDFBitmap_Create(size.Width, size.Height, 1);
        if (bitmap == 0)
            throw new InvalidDataException("Die PDF-Vorschau konnte nicht erstellt werden.");
        try
        {
            // uint.MaxValue fills with opaque white before drawing. This gives transparent page
            // areas a paper background and justifies the AlphaFormat.Opaque tag.
            if (FPDFBitmap_FillRect(bitmap, 0, 0, size.Width, size.Height, uint.MaxValue) == 0)
                throw new InvalidDataException("Die PDF-Vorschau konnte nicht erstellt werden.");
            FPDF_RenderPageBitmap(bitmap, page, 0, 0, size.Width, size.Height, 0, RenderAnnotations | LimitImageCache);
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque, FPDFBitmap_GetBuffer(bitmap),
                size, new Vector(96, 96), FPDFBitmap_GetStride(bitmap));
        }
        finally { FPDFBitmap_Destroy(bitmap); }
    }

    /// <summary>
    /// Uses the two-call pattern: a null buffer first to learn how many characters exist, then a
    /// sized buffer. A page with no bounding box, no text page or only whitespace yields empty text
    /// that is not truncated.
    /// </summary>
    static unsafe (string Text, bool Truncated) ReadPageText(nint page)
    {
        if (FPDF_GetPageBoundingBox(page, out var bounds) == 0)
            return ("", false);
        var textPage = FPDFText_LoadPage(page);
        if (textPage == 0)
            return ("", false);
        try
        {
            var available = FPDFText_GetBoundedText(textPage, bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, null, 0);
            if (available <= 0)
                return ("", false);
            // The +1 leaves room for the terminating NUL. With 300,000 available characters, the
            // buffer is 262,145 long.
            var buffer = new char[Math.Min(available, MaxPageTextLength) + 1];
            try
            {
                fixed (char* chars = buffer)
                {
                    // Clamping keeps a negative or oversized return from indexing outside the
                    // buffer.
                    var length = Math.Clamp(FPDFText_GetBoundedText(textPage, bounds.Left, bounds.Top,
                        bounds.Right, bounds.Bottom, chars, buffer.Length), 0, buffer.Length);
                    if (length > 0 && buffer[length - 1] == '\0') length--;
                    length = Math.Min(length, MaxPageTextLength);
                    // Never cut a surrogate pair in half.
                    if (length > 0 && char.IsHighSurrogate(buffer[length - 1])) length--;
                    var text = new string(buffer, 0, length);
                    // Truncated reflects what PDFium reported as available, not the trimmed
                    // length. A page of exactly 262,144 characters is therefore not flagged.
                    return string.IsNullOrWhiteSpace(text) ? ("", false) : (text, available > MaxPageTextLength);
                }
            }
            finally { Array.Clear(buffer); }
        }
        finally { FPDFText_ClosePage(textPage); }
    }

    /// <summary>
    /// Sequential layout keeps the four floats in left, top, right, bottom order for the native
    /// out-parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PageBounds { public float Left, Top, Right, Bottom; }
}
