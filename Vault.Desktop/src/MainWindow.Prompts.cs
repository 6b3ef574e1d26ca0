/*
 * Builds the window's small modal prompts: adding a custom field to the entry being edited,
 * confirming a browser fill request, asking for a line of text, and changing the master password
 * or adding a key file. Each prompt builds its controls, wires button clicks to close the window
 * with a result, and awaits ShowModalAsync. Because the vault can change while a prompt is open,
 * conditions checked before the prompt are checked again once it returns. The data, cipher,
 * browserEnabled and draftAdditionalFields fields are shared with the rest of MainWindow.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Vault.Core;
using static Vault.Desktop.BrowserMessaging;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task AddVaultFieldAsync(string label, EntryFieldKind kind)
    {
        // Nothing happens unless the selection may change, a field may be added, and the entry
        // editor has a template to check names against.
        if (!CanChangeEntrySelection || !CanAddEntryField || EntryFields.Template is not { } template)
            return;

        bool NameTaken(string name) => FieldNameExists(template, name);

        // If "Notiz" is already taken, the suggestion becomes "Notiz (zusätzlich)". That
        // suggestion is not checked here, so a taken suggestion is caught at the check after the
        // prompt.
        var suggested = NameTaken(label) ? $"{label} (zusätzlich)" : label;
        var name = await AskAsync($"Neues Feld – {label}", "Feldname", "Hinzufügen", suggested, EntryTemplates.MaxLabelLength);
        // AskAsync returns null when cancelled or when another dialog is set. The edit permissions
        // are checked again because they may have changed while the prompt was open.
        if (name is null || !CanChangeEntrySelection || !CanAddEntryField)
            return;
        // The name the user confirmed may differ from the suggestion, so the duplicate check runs
        // again on the final name.
        if (NameTaken(name))
        {
            Status("In diesem Eintrag gibt es schon ein Feld mit diesem Namen.", true);
            return;
        }
        // The "N" format gives 32 hex digits with no hyphens. The third argument is true only for
        // password fields, and the fourth is false for password and URL fields.
        var field = new EntryField(Guid.NewGuid().ToString("N"), name, kind == EntryFieldKind.Password, kind != EntryFieldKind.Password && kind != EntryFieldKind.Url) { Kind = kind };
        draftAdditionalFields = draftAdditionalFields.Add(field);
        // The first tab is selected before the field is appended, so the new field appears on the
        // visible tab.
        EntryTabs.SelectedIndex = 0;
        EntryFields.AppendField(field);
    }

    /// <summary>
    /// Field names are compared ignoring case, over the template and the fields added to it.
    /// </summary>
    private static bool FieldNameExists(EntryTemplate template, string name) =>
        template.Fields.Any(field => string.Equals(field.Label, name, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// An entry matches when one of its web address fields has the same HTTPS origin.
    /// </summary>
    private bool EntryMatchesOrigin(Entry entry, string origin) =>
        EntryTemplates.Resolve(entry, data.CustomTemplates).Fields
            .Where(field => field.Id == EntryTemplates.UrlId || field.Kind == EntryFieldKind.Url)
            .Any(field => WebOrigin(entry.Fields.GetValueOrDefault(field.Id, "").Trim()) == origin);

    internal async Task<Reply> ConfirmBrowserFillAsync(string origin, CancellationToken cancellationToken)
    {
        // Each early exit returns a Reply with only a status and null for the other three values.
        if (cancellationToken.IsCancellationRequested || !browserEnabled || !CanOpenVaultTool)
            return new Reply("unavailable", null, null, null);

        // Matches are sorted by title, ignoring case. The user name comes from the "username"
        // field, or is empty if that field is missing.
        var matches = data.Entries
            .Where(entry => EntryMatchesOrigin(entry, origin))
            .OrderBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(entry => new BrowserAccount(entry.Id, entry.Title, entry.Fields.GetValueOrDefault("username", "")))
            .ToArray();
        // With no matching entry, the browser gets "no-match" and no window opens.
        if (matches.Length == 0)
            return new Reply("no-match", null, null, null);

        // The first account in title order is preselected, so "Ausfüllen erlauben" works without
        // choosing.
        var accounts = new ComboBox { ItemsSource = matches, SelectedIndex = 0 };
        AutomationProperties.SetName(accounts, "Konto zum Ausfüllen");
        var cancel = new Button { Content = "Ablehnen", IsCancel = true };
        var allow = new Button { Content = "Ausfüllen erlauben", Classes = { "primary" } };
        var content = new StackPanel
        {
            Spacing = 14,
            Children =
            {
                ToolDescription("Der Browser bittet um einen Login für diese Adresse."),
                new SelectableTextBlock { Text = origin, TextWrapping = TextWrapping.Wrap },
                accounts,
                DialogButtons(cancel, allow)
            }
        };
        var window = CreateToolWindow("Browser-Ausfüllen bestätigen", 590, 220, content);
        cancel.Click += (_, _) => window.Close(null);
        // Closing with the selected BrowserAccount makes it the dialog result. Declining, or
        // closing the window, gives null.
        allow.Click += (_, _) => window.Close(accounts.SelectedItem);
        window.Opened += (_, _) => accounts.Focus();
        // Brings this window forward, since the request comes from the browser.
        // A window hidden in the tray is shown first, as a dialog needs a visible owner.
        if (!IsVisible) Show();
        Activate();

        // The cancellation callback may run off the UI thread, so the close is posted to the
        // dispatcher. The using statement removes the registration once this method returns.
        using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(() => window.Close(null)));
        var chosen = await ShowModalAsync<BrowserAccount>(window, HelpTopic.Browser);
        // The entry is looked up again by Id in the current data. An entry deleted while the
        // dialog was open, or a vault whose cipher is now null, leads to "denied".
        if (chosen is null || cancellationToken.IsCancellationRequested || !browserEnabled || cipher is null
            || data.Entries.FirstOrDefault(entry => entry.Id == chosen.Id) is not { } match)
            return new Reply("denied", null, null, null);

        RecordEntryUse(match.Id);
        // The password is null when the entry has no "password" field.
        return new Reply("ok", origin, chosen.UserName, match.Fields.GetValueOrDefault("password"));
    }

    private async Task<string?> AskAsync(string title, string message, string action, string? value = null, int maxLength = 100)
    {
        // When the dialog field is already set, no second prompt is stacked and the caller gets
        // null, the same as a cancel.
        if (dialog is not null)
            return null;

        var prompt = CreateDialog(title);
        var content = new StackPanel { Margin = new(22), Spacing = 14 };
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        TextBox? text = null;
        // With a null value, no text box is shown and the prompt is only a confirmation.
        // Confirming then returns "".
        if (value is not null)
        {
            text = new TextBox { Text = value, MaxLength = maxLength, IsUndoEnabled = false };
            AutomationProperties.SetName(text, message);
            content.Children.Add(text);
        }
        var confirm = new Button { Content = action, IsDefault = true, Classes = { "primary" } };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        content.Children.Add(DialogButtons(cancel, confirm));
        prompt.Content = content;
        // Focus goes to the text box if there is one, otherwise to the cancel button.
        prompt.Opened += (_, _) => (text as InputElement ?? cancel).Focus();
        if (text is not null)
        {
            // The confirm button stays disabled while the text is empty or only whitespace.
            confirm.IsEnabled = !string.IsNullOrWhiteSpace(text.Text);
            text.TextChanged += (_, _) => confirm.IsEnabled = !string.IsNullOrWhiteSpace(text.Text);
        }
        // The result is trimmed, so "  Pin " comes back as "Pin".
        confirm.Click += (_, _) => prompt.Close(text?.Text?.Trim() ?? "");
        cancel.Click += (_, _) => prompt.Close(null);
        return await ShowModalAsync<string>(prompt, null);
    }

    private async Task<VaultCredentialChange?> PromptCredentialChangeAsync(bool addKeyFile, bool keyFileRequired, bool helloConfigured)
    {
        var fields = new StackPanel { Spacing = 7 };
        var current = AddMasterPasswordField(fields, "Bisheriges Masterpasswort");
        // When adding a key file, only the current password is asked for, so replacement and
        // confirmation stay null.
        var replacement = addKeyFile ? null : AddMasterPasswordField(fields, "Neues Masterpasswort");
        var confirmation = addKeyFile ? null : AddMasterPasswordField(fields, "Neues Masterpasswort wiederholen");
        var validation = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { "error" }, IsVisible = false };
        AutomationProperties.SetLiveSetting(validation, AutomationLiveSetting.Polite);

        var description = addKeyFile
            ? "Künftig brauchst du zum Öffnen dein Masterpasswort und diese Schlüsseldatei. Ihr Pfad steht lesbar im Tresor. Bewahre eine Kopie der Schlüsseldatei getrennt auf. Ältere Sicherungen behalten ihren bisherigen Schutz."
            : "Ältere Sicherungen bleiben mit dem Masterpasswort verschlüsselt, das bei ihrer Erstellung galt.";
        if (keyFileRequired)
            description += " Die bisherige Schlüsseldatei bleibt erforderlich.";
        if (helloConfigured)
            description += " Richte Windows Hello anschließend beim Öffnen des Tresors erneut ein.";

        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        var title = addKeyFile ? "Schlüsseldatei hinzufügen" : "Masterpasswort ändern";
        var confirm = new Button { Content = addKeyFile ? "Speicherort auswählen…" : title, IsDefault = true, Classes = { "primary" } };
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 };
        var buttons = DialogButtons(cancel, confirm);
        Grid.SetRow(buttons, 1);
        layout.Children.Add(new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    ToolDescription(description),
                    fields,
                    new TextBlock { Text = "Mindestens 8 Zeichen", Classes = { "muted" }, IsVisible = !addKeyFile },
                    validation
                }
            }
        });
        layout.Children.Add(buttons);

        // The window is shorter when adding a key file because two password fields and the length
        // hint are hidden.
        var window = CreateToolWindow(title, 550, addKeyFile ? 315 : 440, layout);
        window.Opened += (_, _) => current.Focus();
        cancel.Click += (_, _) => window.Close(null);
        // Confirm does not close the window directly. SubmitCredentialChange closes it only when
        // validation passes.
        confirm.Click += (_, _) => SubmitCredentialChange(window, addKeyFile, current, replacement, confirmation, validation);
        try
        {
            return await ShowModalAsync<VaultCredentialChange>(window, HelpTopic.Backups);
        }
        finally
        {
            // The password boxes are cleared in finally, whether the dialog ends with a result, a
            // cancel or an exception.
            current.Text = "";
            if (replacement is not null && confirmation is not null)
                replacement.Text = confirmation.Text = "";
        }
    }

    /// <summary>
    /// Closes the dialog with the change once the input passes; otherwise the first problem shows.
    /// </summary>
    private static void SubmitCredentialChange(Window window, bool addKeyFile, TextBox current, TextBox? replacement,
        TextBox? confirmation, TextBlock validation)
    {
        var password = current.Text ?? "";
        // Checks run in order: an empty current password first; when adding a key file, no further
        // check; otherwise the new password and its repetition are validated.
        var problem = password.Length == 0 ? "Gib dein bisheriges Masterpasswort ein."
            : addKeyFile ? null
            : ValidateNewMasterPassword(password, replacement?.Text ?? "", confirmation?.Text ?? "");
        validation.Text = problem;
        validation.IsVisible = problem is not null;
        if (problem is null)
            window.Close(new VaultCredentialChange(password, addKeyFile ? password : replacement?.Text ?? ""));
    }

    private async Task ShowFavoritesAsync()
    {
        // The pending entry draft must resolve successfully, and the vault must have a cipher,
        // before the favorites list is shown.
        if (!CanChangeEntrySelection || !await ResolveEntryDraftAsync() || cipher is null)
            return;
        RefreshLists(Favorites, null);
        SearchFavorites.Focus();
    }
}
