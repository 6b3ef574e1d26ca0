/*
 * Builds a small fixed-width window that asks whether to save, discard or cancel. Each button
 * closes it and hands back Save, Discard or no result, which the caller reads as the dialog
 * result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Vault.Desktop;

/// <summary>
/// Desktop-Rückfrage für ungespeicherte Änderungen. Das Ergebnis ist 'save',
/// 'discard' oder null für Abbrechen.
/// </summary>
internal static class UnsavedChangesDialog
{
    /// <summary>
    /// Callers compare the returned result against these two constants.
    /// </summary>
    internal const string Save = "save";
    internal const string Discard = "discard";

    /// <summary>
    /// Returns the window unshown. The caller must show it, ideally with an owner, since
    /// CenterOwner positions it relative to that window.
    /// </summary>
    internal static Window Create(string message)
    {
        Window choice = new Window
        {
            Title = "Ungespeicherte Änderungen",
            Width = 430,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        // IsCancel makes Escape trigger this button, so Escape also closes with no result.
        Button cancel = new Button { Content = "Abbrechen", IsCancel = true },
            discard = new Button { Content = "Verwerfen" },
            save = new Button { Content = "Speichern" };
        save.Classes.Add("primary");
        cancel.Click += (_, _) => choice.Close();
        discard.Click += (_, _) => choice.Close(Discard);
        save.Click += (_, _) => choice.Close(Save);
        // Focus goes to cancel once the window opens, so a keypress on the focused button changes
        // nothing.
        choice.Opened += (_, _) => cancel.Focus();
        choice.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { cancel, discard, save }
                }
            }
        };
        return choice;
    }
}
