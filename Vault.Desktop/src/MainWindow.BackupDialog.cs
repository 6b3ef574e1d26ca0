/*
 * Lists the encrypted backups of the open vault, shows them with the backup folder in a modal
 * dialog, and passes the choice to OpenBackupAsync. A BackupChoice with a version opens that
 * backup, and one with a null version asks for a backup now. Closing the dialog ends with no
 * action.
 */
#nullable enable
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using Avalonia.Input;
using EA = Avalonia.Automation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    async void OpenBackups()
    {
        // A backup identity is required because the listing is filtered by it.
        if (!CanOpenVaultTool || BackupIdentity is not { } identity)
            return;
        var (location, backups) = BackupLocation();
        VaultBackups.Version[]? versions = null;
        // The backups of this vault are listed before the dialog opens. If the listing does not
        // finish, versions stays null and the dialog is not shown.
        await RunAsync(() =>
        {
            versions = backups.List(identity).ToArray();
            return Task.CompletedTask;
        });
        // Whether the tool can open is checked again, because state may have changed during the
        // awaited listing.
        if (versions is null || !CanOpenVaultTool)
            return;
        Grid layout = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10 };
        var window = CreateToolWindow("Verschlüsselte Sicherungen", 640, 450, layout);
        var list = new ListBox { ItemsSource = versions };
        Button backupNow = new() { Content = "Jetzt sichern" };
        Button open = new() { Content = "Sicherung ansehen…", IsEnabled = false };
        open.Classes.Add("primary");
        Button close = new() { Content = "Schließen", IsCancel = true };
        // Opening a backup requires a writable vault and a selected version.
        list.SelectionChanged += (_, _) => open.IsEnabled = Writable && list.SelectedItem is VaultBackups.Version;
        // A null version asks for an immediate backup rather than opening one.
        backupNow.Click += (_, _) => window.Close(new BackupChoice(null));
        open.Click += (_, _) => window.Close(new BackupChoice(list.SelectedItem as VaultBackups.Version));
        close.Click += (_, _) => window.Close(null);
        var buttons = DialogButtons(close, open);
        buttons.Children.Insert(1, backupNow);
        Grid.SetRow(list, 1);
        Grid.SetRow(buttons, 2);
        StackPanel description = new() { Spacing = 5 };
        // With no backups a longer explanation replaces the short folder label, and the folder
        // path is shown below it in either case.
        description.Children.Add(ToolDescription(versions.Length == 0
            ? "In diesem Ordner gibt es noch keine Sicherung für diesen Tresor. Beim Speichern wird der bisherige Stand automatisch gesichert."
            : "Sicherungsordner"));
        description.Children.Add(new SelectableTextBlock
        {
            Text = location,
            TextWrapping = TextWrapping.Wrap
        });
        layout.Children.Add(description);
        layout.Children.Add(list);
        layout.Children.Add(buttons);
        var choice = await ShowModalAsync<BackupChoice>(window, HelpTopic.Backups);
        // The vault may have been locked while the dialog was open.
        if (choice is null || cipher is null)
            return;
        // The choice runs through RunAsync like the listing, so opening or creating a backup uses
        // the same wrapper.
        await RunAsync(() => OpenBackupAsync(choice));
    }
}
