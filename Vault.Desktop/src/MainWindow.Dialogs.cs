/*
 * Builds the window's modal dialogs: a CSV import column mapping with a live preview, a picker for
 * the user's own entry templates, a confirmation for a key file path read from the vault file, and
 * the options for an unencrypted entry export. Each dialog builds its controls in code and wires
 * its buttons to close the window with a result on confirm or with none on cancel. It then awaits
 * ShowModalAsync together with a help topic. The cloud connect handler runs its login through
 * RunAsync.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Vault.Core;
using CryptoStream = System.Security.Cryptography.CryptoStream;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Preselects each of the five target fields from VaultCsvImport.Guess and rebuilds the preview
    /// on every change. It returns the entries of the last preview that pass the duplicate rule.
    /// </summary>
    private async System.Threading.Tasks.Task<Entry[]?> ShowImportMappingAsync(CsvTable table)
    {
        var guess = VaultCsvImport.Guess(table.Headers);
        // Index 0 is the skip choice and header i sits at index i + 1. For example, headers [Name,
        // URL] give ["Überspringen", "1 · Name", "2 · URL"].
        var columns = new[] { "Überspringen" }.Concat(table.Headers.Select((heading, index) => $"{index + 1} · {heading}")).ToArray();
        var mapping = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("115,*"), RowSpacing = 6 };
        // Puts the label in column 0 and the combo box in column 1 of the given mapping row. It
        // returns the combo box so that Refresh can read its selection.
        ComboBox AddMappingRow(string label, int column, int row)
        {
            // An unmapped guess (-1) selects "Überspringen" at index 0.
            var combo = new ComboBox { ItemsSource = columns, SelectedIndex = column + 1, HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(combo, label);
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, 1);
            mapping.Children.Add(text);
            mapping.Children.Add(combo);
            return combo;
        }

        var title = AddMappingRow("Titel", guess.Title, 0);
        var url = AddMappingRow("Webadresse", guess.Url, 1);
        var account = AddMappingRow("Benutzername", guess.User, 2);
        var password = AddMappingRow("Passwort", guess.Password, 3);
        var notes = AddMappingRow("Notiz", guess.Notes, 4);
        var preview = new ListBox();
        AutomationProperties.SetName(preview, "Importvorschau");
        // Starts empty; Refresh fills in either the row counts or the import error.
        var description = ToolDescription("");
        var duplicates = new CheckBox { Content = "Mögliche Duplikate ebenfalls importieren" };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        // Stays disabled until Refresh finds at least one importable row.
        var accept = new Button { Content = "Importieren", Classes = { "primary" }, IsEnabled = false };
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"), RowSpacing = 10 };
        var buttons = DialogButtons(cancel, accept);
        Grid.SetRow(description, 1);
        Grid.SetRow(preview, 2);
        Grid.SetRow(duplicates, 3);
        Grid.SetRow(buttons, 4);
        content.Children.Add(mapping);
        content.Children.Add(description);
        content.Children.Add(preview);
        content.Children.Add(duplicates);
        content.Children.Add(buttons);
        var window = CreateToolWindow("CSV-Import", 680, 640, content);
        // Shared by Refresh and the accept handler, so the entries imported are always those of
        // the last preview.
        CsvCandidate[] candidates = [];

        // Compares the rows under the current mapping with the existing data.Entries. It then
        // updates the counts, the preview list and whether import is allowed.
        void Refresh()
        {
            // Index 0 is the "Überspringen" entry, so it maps to no column (-1); any other index is
            // shifted back by one, e.g. index 3 picks header column 2.
            static int MappedColumn(ComboBox combo) => combo.SelectedIndex switch { <= 0 => -1, var index => index - 1 };
            try
            {
                candidates = VaultCsvImport.Preview(table, new CsvMapping(MappedColumn(title), MappedColumn(url), MappedColumn(account), MappedColumn(password), MappedColumn(notes)), data.Entries);
            }
            catch (InvalidDataException error)
            {
                // A value over the field limit in a mapped column: the dialog says so and nothing
                // can be imported until the mapping changes.
                description.Text = error.Message;
                preview.ItemsSource = null;
                accept.IsEnabled = false;
                candidates = [];
                return;
            }
            // With 10 rows of which 3 are possible duplicates, kept is 7 when the box is unchecked
            // and 10 when it is checked.
            var duplicateCount = candidates.Count(candidate => candidate.Duplicate);
            var kept = duplicates.IsChecked == true ? candidates.Length : candidates.Length - duplicateCount;
            description.Text = $"{candidates.Length} Zeilen · {kept} importierbar · {duplicateCount} mögliche Duplikate";
            // Only the first 100 rows are listed, while the counts above cover every row.
            preview.ItemsSource = candidates.Take(100).Select(candidate => new TextBlock { Inlines = new Avalonia.Controls.Documents.InlineCollection
            {
                new Avalonia.Controls.Documents.Run($"{candidate.Entry.Title.Trim()} · {FormatUrl(candidate.Entry.Fields.GetValueOrDefault("url", ""))} · "),
                candidate.Duplicate ? new Avalonia.Controls.Documents.Run("Duplikat") { Foreground = StatusWarning, FontWeight = FontWeight.SemiBold } : new Avalonia.Controls.Documents.Run("Neu") { Foreground = StatusPositive }
            } }).ToArray();
            accept.IsEnabled = kept > 0;
        }

        // Every mapping or checkbox change recomputes candidates, so the accept button and the
        // preview never disagree.
        foreach (var combo in new[] { title, url, account, password, notes })
            combo.SelectionChanged += delegate { Refresh(); };
        duplicates.IsCheckedChanged += delegate { Refresh(); };
        cancel.Click += delegate { window.Close(); };
        accept.Click += delegate
        {
            // Applies the same duplicate filter as the kept count in Refresh.
            window.Close(candidates.Where(candidate => duplicates.IsChecked == true || !candidate.Duplicate).Select(candidate => candidate.Entry).ToArray());
        };
        // Runs once before showing, so the guessed mapping is already previewed and the accept
        // state is set.
        Refresh();

        return await ShowModalAsync<Entry[]?>(window, HelpTopic.ImportExport);
    }

    /// <summary>
    /// The import preview shows the host of an address, or the text as it is when it is none.
    /// </summary>
    private static string FormatUrl(string url) =>
        url.Length == 0 ? "ohne Webadresse" : Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : url;

    /// <summary>
    /// The password meter's theme brushes mark duplicates and new rows in the import preview.
    /// </summary>
    private IBrush? StatusWarning => this.TryFindResource("PasswordWeak", ActualThemeVariant, out var brush) ? brush as IBrush : null;

    /// <summary>
    /// Both brushes are null when the current theme has no such resource or it is not a brush.
    /// </summary>
    private IBrush? StatusPositive => this.TryFindResource("PasswordStrong", ActualThemeVariant, out var brush) ? brush as IBrush : null;

    /// <summary>
    /// Lets the user pick one of their own templates, sorted by name ignoring case in the current
    /// culture. The picked template starts a new entry.
    /// </summary>
    private async Task ChooseOwnTemplateAsync()
    {
        // Returns quietly when the selection can't change, the vault isn't writable or an entry
        // has unsaved changes.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry()) return;
        var templates = portableTemplates.ForNewEntries(data).OrderBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // An empty list shows a status hint instead of an empty picker.
        if (templates.Length == 0)
        {
            Status("Lege im Vorlageneditor zuerst eine eigene Vorlage an.", false);
            return;
        }
        var picker = new ListBox { ItemsSource = templates, SelectedIndex = 0, MaxHeight = 370 };
        AutomationProperties.SetName(picker, "Eigene Vorlagen");
        var box = CreateDialog("Eigene Vorlage auswählen");
        var ok = new Button { Content = "Weiter", IsDefault = true, Classes = { "primary" } };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        var content = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
        content.Children.Add(picker);
        content.Children.Add(DialogButtons(cancel, ok));
        box.Content = content;
        // With nothing selected the result is null, which starts no entry, just like cancel.
        ok.Click += (_, _) => box.Close(picker.SelectedItem as EntryTemplate);
        cancel.Click += (_, _) => box.Close(null);
        box.Opened += (_, _) => picker.Focus();
        if (await ShowModalAsync<EntryTemplate?>(box, HelpTopic.Entries) is { } picked) BeginNewEntry(picked);
    }

    /// <summary>
    /// Returns true only when the user confirms the shown path; a blank path is refused without a
    /// dialog.
    /// </summary>
    private async Task<bool> AuthorizeUnverifiedKeyFilePathAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        var confirm = new Button { Content = "Schlüsseldatei verwenden", Classes = { "primary" } };
        var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        var buttons = DialogButtons(cancel, confirm);
        Grid.SetRow(buttons, 1);
        content.Children.Add(new ScrollViewer { Content = new StackPanel { Spacing = 10, Children = {
            ToolDescription("Dieser Pfad steht in der Tresordatei. Bestätige den Zugriff, wenn du diese Schlüsseldatei kennst."),
            new SelectableTextBlock { Text = path, TextWrapping = TextWrapping.Wrap }
        } } });
        content.Children.Add(buttons);
        var window = CreateToolWindow("Schlüsseldateipfad bestätigen", 580, 255, content);
        // Focus starts on cancel and neither button is the default, so using the key file needs an
        // explicit choice of the confirm button.
        window.Opened += (_, _) => cancel.Focus();
        cancel.Click += (_, _) => window.Close();
        // The string itself is never read; only whether the result is null matters.
        confirm.Click += (_, _) => window.Close("confirmed");
        return await ShowModalAsync<string?>(window, HelpTopic.Backups) is not null;
    }

    /// <summary>
    /// Async void because it is a click handler. After login, focus moves to the master password
    /// field only in direct cloud mode with a live connection.
    /// </summary>
    private async void ConnectCloudClicked(object? sender, RoutedEventArgs e)
    {
        await RunAsync(LoginToCloudAsync);
        if (UsingDirectCloud && CloudConnected) MasterPassword.Focus();
    }

    /// <summary>
    /// Returns the chosen format, scope and included parts, or null on cancel. shownCount is the
    /// number of entries currently listed.
    /// </summary>
    private async Task<EntryExportOptions?> ShowEntryExportDialogAsync(int shownCount)
    {
        var format = new ComboBox { ItemsSource = EntryExportFormat.All, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(format, "Exportformat");
        var selection = new ComboBox
        {
            ItemsSource = shownCount == 0 ? new[] { $"Alle Einträge ({data.Entries.Length})" } : new[] { $"Alle Einträge ({data.Entries.Length})", $"Angezeigte Einträge ({shownCount})" },
            SelectedIndex = shownCount > 0 && shownCount < data.Entries.Length ? 1 : 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(selection, "Umfang");
        var secrets = new CheckBox { Content = "Verdeckte Felder einschließen" };
        var notes = new CheckBox { Content = "Notizen einschließen" };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        var confirm = new Button { Content = "Speicherort auswählen…", Classes = { "primary" } };
        var export = CreateDialog("Einträge exportieren");
        export.Content = new StackPanel { Margin = new Thickness(22), Spacing = 10, Children =
        {
            new TextBlock { Text = "Die Exportdatei wird unverschlüsselt gespeichert.", TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = "Format", Classes = { "label" } }, format,
            new TextBlock { Text = "Umfang", Classes = { "label" } }, selection,
            secrets, notes,
            DialogButtons(cancel, confirm)
        } };
        confirm.Click += (_, _) =>
        {
            // Index 1 means only the shown entries. If no format is selected, the click does
            // nothing and the dialog stays open.
            if (format.SelectedItem is EntryExportFormat selected) export.Close(new EntryExportOptions(selected, selection.SelectedIndex == 1, secrets.IsChecked == true, notes.IsChecked == true));
        };
        cancel.Click += (_, _) => export.Close(null);
        export.Opened += (_, _) => format.Focus();
        return await ShowModalAsync<EntryExportOptions?>(export, HelpTopic.ImportExport);
    }
}
