/*
 * Builds and shows the main window's modal windows: an image attachment preview, a PDF attachment
 * preview and a warning about a save conflict. ShowModalAsync is the shared path for modals. It
 * adds Escape and F1 handling, moves focus to the window on pointer press, and records the open
 * window in the shared dialog field until it closes. The preview methods do nothing while a window
 * is recorded there. The save warning instead opens on top of that window.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System;
using System.Linq;
using System.Threading.Tasks;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow
{
    private async void PreviewSelectedImageAttachment()
    {
        if (dialog is not null ||
            EntryImages.SelectedItem is not EntryImageAttachment selected)
            return;

        // The bitmap is assigned inside the delegate and read afterwards, so it stays null if
        // decoding yields nothing; the finally below disposes it on every path once decoding has
        // run.
        Bitmap? bitmap = null;
        await RunAsync(() =>
        {
            bitmap = EntryImageDecoder.Preview(selected.Image);
            return Task.CompletedTask;
        });

        try
        {
            // Checked after decoding, so a cipher cleared in the meantime stops the preview while
            // the finally still releases the bitmap.
            if (bitmap is null || cipher is null) return;

            var image = new Image
            {
                Source = bitmap,
                Stretch = Stretch.Uniform
            };
            AutomationProperties.SetName(image, selected.Name);

            var close = new Button
            {
                Content = "Schließen",
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetRow(close, 1);
            var imageWindow = CreateToolWindow(
                selected.Name,
                760,
                580,
                new Grid
                {
                    RowDefinitions = new RowDefinitions("*,Auto"),
                    RowSpacing = 10,
                    Children = { image, close }
                });
            close.Click += (_, _) => imageWindow.Close();

            await ShowModalAsync<object>(imageWindow, HelpTopic.Attachments);
            // Detaches the bitmap from the image before the finally disposes it.
            image.Source = null;
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    private async void PreviewSelectedPdfAttachment()
    {
        // The PDF preview is offered only on Windows and only for an attachment whose file is
        // marked as a PDF.
        if (busy ||
            cipher is null ||
            dialog is not null ||
            !OperatingSystem.IsWindows() ||
            EntryAttachments.SelectedItem is not EntryFileAttachment { File.IsPdf: true } selected)
            return;
        await ShowModalAsync<object>(
            new PdfPreviewWindow(selected.File, text => CopyTextAsync(text)),
            HelpTopic.Attachments);
    }

    private async Task<T?> ShowModalAsync<T>(
        Window window,
        HelpTopic? helpTopic = null) where T : class
    {
        // Tunnel routing with handledEventsToo lets this handler see Escape and F1 even when a
        // control inside the window has already handled them.
        window.AddHandler(
            KeyDownEvent,
            (_, eventArgs) =>
            {
                if (eventArgs.Key is not (Key.Escape or Key.F1)) return;
                // A modal window is not closed here on Escape.
                if (eventArgs.Key == Key.Escape && window.IsDialog) return;
                if (eventArgs.Key == Key.F1 && helpTopic is null) return;
                // Handled, so the help shortcut below does not open a second help window.
                eventArgs.Handled = true;
                // The close or help action is posted rather than run inside the key handler, so it
                // runs after key routing finishes; helpTopic.Value is reached only for F1 when a
                // topic was given.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (eventArgs.Key == Key.Escape && !window.IsDialog) window.Close();
                    else if (eventArgs.Key == Key.F1) new HelpWindow(helpTopic.Value).Show(window);
                });
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // A press anywhere moves keyboard focus to the window that contains the pressed element.
        window.AddHandler(
            PointerPressedEvent,
            (_, eventArgs) => (eventArgs.Source as Visual)
                ?.FindAncestorOfType<TopLevel>(true)
                ?.Focus(NavigationMethod.Unspecified),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // A HelpWindow gets no help shortcut of its own. Dialogs without a topic fall back to
        // CreateVault.
        if (window is not HelpWindow) AddHelpShortcut(window, () => new HelpWindow(
            helpTopic ?? HelpTopic.CreateVault).ShowDialog(window));
        // Recording the window here makes the preview methods return early while it is open.
        dialog = window;
        try
        {
            return await window.ShowDialog<T?>(this);
        }
        finally
        {
            // Cleared only if the field still holds this window, so a window recorded later is not
            // forgotten when this one closes.
            if (ReferenceEquals(dialog, window)) dialog = null;
        }
    }

    private async Task ShowSaveConflictAsync()
    {
        Status("Speichern abgebrochen. Am Speicherort liegt ein anderer Tresorstand.", true);
        var warning = CreateDialog("Tresor wurde geändert");
        string message = store is FileVaultStore
            ? "Seit dem Öffnen wurde die Tresordatei am Speicherort geändert oder entfernt. " +
              "Das kann etwa nach einer Synchronisierung von einem anderen PC passieren."
            : "Seit dem Öffnen wurde der Tresor am Speicherort geändert oder entfernt.";
        // An open dialog counts as an unsaved draft, which changes the button label and the
        // closing text.
        bool hasUnsavedEntry = HasUnsavedEntry() || dialog is not null;

        var close = new Button
        {
            Content = hasUnsavedEntry ? "Zurück zum Entwurf" : "Schließen",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
            IsCancel = true
        };
        close.Classes.Add("primary");
        close.Click += (_, _) => warning.Close();
        warning.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Speichern abgebrochen", Classes = { "heading" }, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = hasUnsavedEntry
                        ? "Dein Entwurf ist weiterhin geöffnet."
                        : "Öffne den aktuellen Tresorstand, bevor du weitere Änderungen speicherst.",
                    TextWrapping = TextWrapping.Wrap
                },
                close
            }
        };
        warning.Opened += (_, _) => close.Focus();
        AddHelpShortcut(warning, () => new HelpWindow(HelpTopic.Cloud).ShowDialog(warning));
        // With a dialog open the warning is owned by it and appears above it, otherwise by the
        // main window.
        await warning.ShowDialog(dialog ?? this);
    }
}
