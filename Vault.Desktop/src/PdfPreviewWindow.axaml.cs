/*
 * Shows a decrypted PDF one page at a time in a read-only window, rendering each page off the UI
 * thread and then swapping in its bitmap, text and page count. LoadPageAsync is the only path that
 * changes the page: it disables all controls while rendering, and the rendering and closed flags,
 * shared with the copy handlers, stop late results from touching a closed window or a newer page.
 * UpdateTextControls and UpdateZoom derive control states from the current text, bitmap and
 * toggles, so each load ends by calling both.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>Blättert read-only im entschlüsselten PDF und liefert Text einzelner Seiten zur Kopie.</summary>
sealed partial class PdfPreviewWindow : Window
{
    /// <summary>
    /// Caller-supplied copy action; its result decides the status suffix and the error class.
    /// </summary>
    readonly Func<string, Task<bool>> copyText;
    /// <summary>
    /// The only bitmap this window owns; it is disposed when replaced or when the window closes.
    /// </summary>
    Bitmap? current;
    int pageIndex;
    /// <summary>
    /// Stays 0 until the first successful render, so Next stays disabled if the first page fails.
    /// </summary>
    int pageCount;
    bool textTruncated;
    bool rendering;
    bool closed;

    internal PdfPreviewWindow(VaultFile file, Func<string, Task<bool>> copyText)
    {
        InitializeComponent();
        File = file;
        this.copyText = copyText;
        Title = file.Name;
        // CopyFromTextBox marks the event handled, so copying from the text box also goes through
        // copyText.
        PageText.AddHandler(TextBox.CopyingToClipboardEvent, CopyFromTextBox,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Opened += async (_, _) => await LoadPageAsync(0);
        Closed += (_, _) =>
        {
            // Render continuations check this flag after their awaits and then drop their results.
            closed = true;
            // Avalonia kann ein weiterhin vom UI referenziertes Bitmap freigeben; erst entkoppeln,
            // danach nur diese lokal gehaltene Referenz.
            PageImage.Source = null;
            PageText.Text = "";
            current?.Dispose();
            current = null;
        };
    }

    VaultFile File { get; }

    async Task LoadPageAsync(int index)
    {
        var renderIndex = index;
        rendering = true;
        // Nothing can start a second render or a copy until this one finishes and re-enables the
        // controls.
        Previous.IsEnabled = Next.IsEnabled = Magnify.IsEnabled = TextMode.IsEnabled = CopyText.IsEnabled = false;
        PageStatus.Text = "Seite wird gerendert …";
        (Bitmap? bitmap, int total, string text, bool truncated) result;
        try
        {
            // Rendering runs on the thread pool; only PdfUnsupportedException is caught here.
            result = await Task.Run(() => EntryPdfRenderer.Render(File.Bytes, index));
        }
        catch (PdfUnsupportedException error)
        {
            if (closed) return;
            rendering = false;
            // The unreadable page counts as the open one, so paging leads on to the readable pages.
            pageIndex = renderIndex;
            Previous.IsEnabled = pageIndex > 0;
            // pageCount keeps its last rendered value; e.g. with 5 pages and index 2 unreadable,
            // both Previous and Next stay enabled.
            Next.IsEnabled = pageIndex + 1 < pageCount;
            PageImage.Source = null;
            PageText.Text = "";
            UpdateTextControls();
            UpdateZoom();
            PageStatus.Text = error.Message;
            return;
        }

        // The window closed during rendering, so the new bitmap is never shown and is disposed
        // here.
        if (closed)
        {
            result.bitmap?.Dispose();
            return;
        }
        // The image lets go of the old bitmap before it is disposed, as in the Closed handler.
        PageImage.Source = null;
        current?.Dispose();
        pageIndex = renderIndex;
        pageCount = result.total;
        textTruncated = result.truncated;
        current = result.bitmap;
        PageImage.Source = current;
        // A page without a text layer leaves the text empty; the status then says so.
        PageText.Text = result.text;
        PageText.CaretIndex = 0;
        rendering = false;
        Previous.IsEnabled = pageIndex > 0;
        Next.IsEnabled = pageIndex + 1 < pageCount;
        UpdateTextControls();
        UpdateZoom();
        PageStatus.Classes.Remove("error");
        PageStatus.Text = CurrentPageStatus();
    }

    string CurrentPageStatus()
    {
        // pageIndex is zero-based, so index 0 of 4 reads "Seite 1 von 4".
        string status = $"Seite {pageIndex + 1} von {pageCount}";
        // Missing text takes precedence over the truncation note.
        if (string.IsNullOrEmpty(PageText.Text)) return status + " · Kein kopierbarer Text";
        return textTruncated ? status + " · Langer Seitentext als Auszug" : status;
    }

    void UpdateTextControls()
    {
        bool hasText = !string.IsNullOrEmpty(PageText.Text);
        TextMode.IsEnabled = CopyText.IsEnabled = !rendering && hasText;
        // Exactly one view is visible: the text view needs text and a checked TextMode, otherwise
        // the image and its scroll viewer show.
        PageText.IsVisible = hasText && TextMode.IsChecked == true;
        PageImage.IsVisible = PageScroll.IsVisible = !PageText.IsVisible;
        // Zoom applies only to the image view.
        Magnify.IsEnabled = !rendering && current is not null && PageScroll.IsVisible;
    }

    void TextModeChanged(object? sender, RoutedEventArgs e)
    {
        UpdateTextControls();
        if (PageText.IsVisible) PageText.Focus();
    }

    async void CopyTextClicked(object? sender, RoutedEventArgs e)
    {
        // A selection in the visible text view wins; otherwise the whole page text is copied.
        string? text = PageText.IsVisible && !string.IsNullOrEmpty(PageText.SelectedText)
            ? PageText.SelectedText
            : PageText.Text;
        if (!string.IsNullOrEmpty(text)) await CopyPageTextAsync(text);
    }

    async void CopyFromTextBox(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (PageText.SelectedText is { Length: > 0 } text)
            await CopyPageTextAsync(text);
    }

    async Task CopyPageTextAsync(string text)
    {
        if (rendering || closed) return;
        // If the user pages away during the copy, the result is not written over the newer page's
        // status.
        int copiedPage = pageIndex;
        bool ok = await copyText(text);
        if (closed || rendering || copiedPage != pageIndex) return;
        PageStatus.Classes.Set("error", !ok);
        PageStatus.Text = CurrentPageStatus() + (ok ? " · Text kopiert" : " · Kopieren fehlgeschlagen");
    }

    void UpdateZoom()
    {
        if (current is null) return;
        bool zoomed = Magnify.IsChecked == true;
        // Zoom scales the bitmap's pixel size by 0.75, e.g. 1000×1400 becomes 750×1050; NaN lets
        // layout size the image with scroll bars off.
        PageImage.Width = zoomed ? current.PixelSize.Width * 0.75 : double.NaN;
        PageImage.Height = zoomed ? current.PixelSize.Height * 0.75 : double.NaN;
        PageScroll.HorizontalScrollBarVisibility = PageScroll.VerticalScrollBarVisibility = zoomed
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
    }

    void ZoomChanged(object? sender, RoutedEventArgs e) => UpdateZoom();

    /// <summary>
    /// The buttons are only enabled when the target index is in range.
    /// </summary>
    async void PreviousClicked(object? sender, RoutedEventArgs e) => await LoadPageAsync(pageIndex - 1);

    async void NextClicked(object? sender, RoutedEventArgs e) => await LoadPageAsync(pageIndex + 1);

    void CloseClicked(object? sender, RoutedEventArgs e) => Close();
}
