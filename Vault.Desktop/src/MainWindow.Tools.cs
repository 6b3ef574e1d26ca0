/*
 * Runs the password analysis on a background task and shows the findings in a modal list from
 * which one entry can be opened. If findings stays null after the run, or the vault was locked
 * meanwhile, no dialog appears. The open button returns the chosen finding as the dialog result.
 * The entry opens only if the vault is still unlocked afterwards.
 */
using Avalonia.Controls;
using System;
using Vault.Core;

namespace Vault.Desktop;
public sealed partial class MainWindow {
    async void CheckPasswords() {
        if (!CanOpenVaultTool) return;
        PasswordFinding[]? findings = null;
        await RunAsync(async () => findings = await Task.Run(() => VaultPasswordCheck.Analyze(data)));
        if (findings is null || cipher is null) return;
        // The list is hidden when there are no findings; the description row then states that
        // nothing was found.
        var list = new ListBox { ItemsSource = findings, IsVisible = findings.Length != 0 };
        var close = new Button { Content = "Schließen", IsCancel = true };
        var open = new Button { Content = "Eintrag öffnen", IsEnabled = false };
        open.Classes.Add("primary");
        var buttons = DialogButtons(close, open);
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10d };
        content.Children.Add(ToolDescription(findings.Length == 0
            ? "Keine schwachen oder mehrfach verwendeten Passwörter gefunden."
            : $"{findings.Length} Passwortfelder mit Hinweisen. Die Prüfung läuft lokal."));
        content.Children.Add(list);
        content.Children.Add(buttons);
        Grid.SetRow(list, 1);
        Grid.SetRow(buttons, 2);
        var window = CreateToolWindow("Passwort-Check", 680d, 460d, content);
        list.SelectionChanged += (_, _) => open.IsEnabled = list.SelectedItem is PasswordFinding;
        close.Click += (_, _) => window.Close();
        // The selected finding becomes the modal result; the close button returns none.
        open.Click += (_, _) => window.Close(list.SelectedItem);
        var selected = await ShowModalAsync<PasswordFinding>(window, HelpTopic.Passwords);
        // The vault can be locked while the dialog is open, so the cipher is checked again before
        // opening.
        if (selected is not null && cipher is not null) OpenVaultEntry(selected.EntryId);
    }
}
