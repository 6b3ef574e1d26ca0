/*
 * Builds a vertical list of inputs, one per field of an entry template, and reports copy, link,
 * removal and change requests through events instead of acting on them. Show rebuilds everything
 * from a template and a value map. AppendField and RemoveField then keep Template, the inputs map
 * and Children in step, relying on each child's position matching its field's position in
 * Template.Fields. Each input gets a context menu, a layout that grows to several lines for long
 * text, and either link actions or secret controls with an optional password generator flyout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Immutable;
using Vault.Core;

namespace Vault.Desktop;

public sealed class EntryFieldsPane : StackPanel
{
    /// <summary>
    /// Text of this many characters or more switches an ordinary input to the multi-line layout.
    /// </summary>
    const int MemoLength = 120;
    /// <summary>
    /// Read each time the generator flyout opens and written back only when a password is applied.
    /// </summary>
    internal DesktopPreferences Preferences { get; set; } = DesktopPreferences.Local;

    /// <summary>
    /// Set by Show; AppendField and RemoveField dereference it, so Show with a template must run
    /// before them.
    /// </summary>
    internal EntryTemplate Template { get; private set; } = null!;
    /// <summary>
    /// Keyed by field id with ordinal comparison; AddInput uses Add, so a template with a duplicate
    /// id throws.
    /// </summary>
    readonly Dictionary<string, TextBox> inputs = new(StringComparer.Ordinal);

    /// <summary>
    /// These are raised for the owner to handle; ValuesChanged fires on every text change and on
    /// each append or remove.
    /// </summary>
    internal event Action<string>? CopyRequested;
    internal event Action<Uri>? WebLinkRequested;
    internal event Action<EntryField>? RemoveRequested;
    internal event Action? ValuesChanged;
    internal Func<Task>? OpenGeneratorHelpAsync { get; set; }

    internal void Show(EntryTemplate template, ImmutableDictionary<string, string>? values)
    {
        // Old inputs are made read-only and blanked before being dropped; blanking raises
        // TextChanged, so ValuesChanged may fire here once per non-empty input.
        foreach (var input in inputs.Values) { input.IsReadOnly = true; input.Text = ""; }
        inputs.Clear(); Children.Clear();
        // Hidden when there is no template or it has no fields.
        Template = template; IsVisible = template is not null && !template.Fields.IsEmpty;
        if (template is null) return;
        // Fields without a stored value start empty, and every input starts read-only.
        foreach (var field in template.Fields)
            AddInput(template, field, values?.GetValueOrDefault(field.Id) ?? "", true);
    }

    internal void AppendField(EntryField field)
    {
        var template = Template;
        // AddInput gets the previous template, which it only uses to ask CanGeneratePassword.
        Template = template with { Fields = template.Fields.Add(field) };
        IsVisible = true;
        // A field added this way starts editable and focused, unlike those built by Show.
        var input = AddInput(template, field, "", false);
        input.Focus();
        ValuesChanged?.Invoke();
    }

    internal void RemoveField(EntryField field)
    {
        var template = Template;
        // The same index removes the child below, because children were added in field order. An
        // unknown field makes the inputs lookup throw before anything changes.
        var index = template.Fields.IndexOf(field);
        var input = inputs[field.Id];
        Template = template with { Fields = template.Fields.RemoveAt(index) };
        inputs.Remove(field.Id);
        Children.RemoveAt(index);
        // Wiped the same way Show wipes old inputs.
        input.IsReadOnly = true;
        input.Text = "";
        IsVisible = !Template.Fields.IsEmpty;
        ValuesChanged?.Invoke();
    }

    TextBox AddInput(EntryTemplate template, EntryField field, string value, bool isReadOnly)
    {
        bool memo = field.Kind == EntryFieldKind.Memo;
        // MaxLength is 65,536 for memos and 4,096 otherwise, but never below the loaded value: a
        // 5,000-character text value gets 5,000, so it is not cut. Only Text and Memo accept
        // Return.
        var input = new TextBox
        {
            IsReadOnly = isReadOnly,
            AcceptsReturn = field.Kind is EntryFieldKind.Text or EntryFieldKind.Memo,
            IsUndoEnabled = false,
            MaxLength = Math.Max(memo ? 65_536 : 4_096, value.Length),
            Text = value
        };
        // Input method hint; secret fields whose kind has no specific hint are marked as
        // passwords.
        Avalonia.Input.TextInput.TextInputOptions.SetContentType(input, field.Kind switch
        {
            EntryFieldKind.Url => Avalonia.Input.TextInput.TextInputContentType.Url,
            EntryFieldKind.Email => Avalonia.Input.TextInput.TextInputContentType.Email,
            EntryFieldKind.Number or EntryFieldKind.Pin => Avalonia.Input.TextInput.TextInputContentType.Number,
            _ => field.IsSecret ? Avalonia.Input.TextInput.TextInputContentType.Password : Avalonia.Input.TextInput.TextInputContentType.Normal
        });
        if (field.IsSecret) Avalonia.Input.TextInput.TextInputOptions.SetIsSensitive(input, true);
        Avalonia.Automation.AutomationProperties.SetName(input, field.Label);
        SetFieldContextMenu(input, field);
        UpdateMemoLayout(input, memo);
        // The layout is re-evaluated on every edit, so an input can grow or shrink as text is
        // typed or deleted.
        input.TextChanged += (_, _) => { UpdateMemoLayout(input, memo); ValuesChanged?.Invoke(); };
        inputs.Add(field.Id, input);
        var label = new TextBlock { Text = field.Label }; label.Classes.Add("label");
        var body = new StackPanel { Children = { label } };
        // Three layouts: secrets get a control grid; Text and Memo fields other than id "url" get
        // a hidden links panel below; everything else, including a text field with id "url", gets
        // an input plus one link button.
        if (field.IsSecret)
            AddSecretControls(body, field, input, template.CanGeneratePassword(field));
        else if (field.Kind is EntryFieldKind.Text or EntryFieldKind.Memo && field.Id != "url")
        {
            var links = new StackPanel { IsVisible = false };
            WebLinkActions.ConnectTextLinks(input, links, address => WebLinkRequested?.Invoke(address));
            body.Children.Add(input); body.Children.Add(links);
        }
        else
        {
            var action = new Button { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
            WebLinkActions.Connect(input, action, "Weblink aus „" + field.Label + "“ öffnen",
                address => WebLinkRequested?.Invoke(address),
                field.Kind == EntryFieldKind.Url || field.Id == "url");
            Grid.SetColumn(action, 1);
            body.Children.Add(new Grid
            {
                ColumnDefinitions = new("*,Auto"), ColumnSpacing = 6,
                Children = { input, action }
            });
        }
        Children.Add(body);
        return input;
    }

    void SetFieldContextMenu(TextBox input, EntryField field)
    {
        var cut = new MenuItem { Header = "Ausschneiden", InputGesture = TextBox.CutGesture };
        var copy = new MenuItem { Header = "Kopieren", InputGesture = TextBox.CopyGesture };
        var paste = new MenuItem { Header = "Einfügen", InputGesture = TextBox.PasteGesture };
        var remove = new MenuItem { Header = "Feld löschen" };
        cut.Click += (_, _) => input.Cut();
        copy.Click += (_, _) => input.Copy();
        paste.Click += (_, _) => input.Paste();
        remove.Click += (_, _) =>
        {
            // Acts only while editable and while this input is still the one registered for the
            // id, so a menu left on a removed input does nothing.
            if (!input.IsReadOnly && inputs.GetValueOrDefault(field.Id) == input)
                RemoveRequested?.Invoke(field);
        };
        var menu = new MenuFlyout { ItemsSource = new Control[] { cut, copy, paste, new Separator(), remove } };
        // Enabled states are computed at each opening, reflecting the current selection, clipboard
        // and edit mode.
        menu.Opening += (_, _) =>
        {
            cut.IsEnabled = input.CanCut;
            copy.IsEnabled = input.CanCopy;
            paste.IsEnabled = input.CanPaste;
            remove.IsEnabled = !input.IsReadOnly;
        };
        input.ContextFlyout = menu;
    }

    static void UpdateMemoLayout(TextBox input, bool alwaysMemo)
    {
        string text = input.Text ?? "";
        // For example, 119 characters without a line break stay single-line, while 120 characters
        // or "a\nb" switch to 3 to 8 wrapped lines.
        bool memo = alwaysMemo || text.Length >= MemoLength || text.Contains('\n') || text.Contains('\r');
        input.TextWrapping = memo ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap;
        input.MinLines = memo ? 3 : 1; input.MaxLines = memo ? 8 : 1;
        input.VerticalContentAlignment = memo ? Avalonia.Layout.VerticalAlignment.Top : Avalonia.Layout.VerticalAlignment.Center;
        ScrollViewer.SetVerticalScrollBarVisibility(input, memo ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
    }

    internal void SetEditing(bool editing)
    {
        foreach (var input in inputs.Values) input.IsReadOnly = !editing;
    }

    /// <summary>
    /// Snapshot keyed by field id, with null text read as empty.
    /// </summary>
    internal ImmutableDictionary<string, string> GetValues() => inputs.ToImmutableDictionary(p => p.Key, p => p.Value.Text ?? "", StringComparer.Ordinal);
    internal bool MatchesValues(ImmutableDictionary<string, string> values)
    {
        // Only ids present in inputs are compared: extra keys in values are ignored, and a missing
        // key counts as empty.
        return inputs.All(p => (p.Value.Text ?? "") == values.GetValueOrDefault(p.Key, ""));
    }

    void AddSecretControls(StackPanel row, EntryField field, TextBox input, bool canGenerate)
    {
        var eye = new ToggleButton();
        PasswordEye.Connect(input, eye, field.Label);
        eye.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        var virtualKeyboard = new Button();
        VirtualKeyboard.Connect(input, virtualKeyboard, field.Label);
        virtualKeyboard.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        var copy = new Button { Content = "Kopieren", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        // Kopier Button für Blinde
        Avalonia.Automation.AutomationProperties.SetName(copy, field.Label + " kopieren");
        // Empty text is never sent to CopyRequested.
        copy.Click += (_, _) => { if (!string.IsNullOrEmpty(input.Text)) CopyRequested?.Invoke(input.Text); };
        Grid.SetColumn(eye, 1); Grid.SetColumn(virtualKeyboard, 2); Grid.SetColumn(copy, 3);
        row.Children.Add(new Grid
        {
            ColumnDefinitions = new("*,Auto,Auto,Auto"), ColumnSpacing = 6,
            Children = { input, eye, virtualKeyboard, copy }
        });

        // The generator button sits below the control grid and only appears when the template
        // allows generation for this field.
        if (canGenerate)
            row.Children.Add(CreateGeneratorButton(field, input, eye));
    }

    Button CreateGeneratorButton(EntryField field, TextBox input, ToggleButton reveal)
    {
        // Values typed outside the generator's bounds are clipped to them.
        var length = new NumericUpDown
        {
            Minimum = PasswordGenerator.MinimumLength, Maximum = PasswordGenerator.MaximumLength, ClipValueToMinMax = true,
            FormatString = "0", ParsingNumberStyle = System.Globalization.NumberStyles.Integer
        };
        // AN für Zahl-Inputfeld
        Avalonia.Automation.AutomationProperties.SetName(length, "Passwortlänge");
        var upper = new CheckBox { Content = "Großbuchstaben" };
        var lower = new CheckBox { Content = "Kleinbuchstaben" };
        var numbers = new CheckBox { Content = "Zahlen" };
        var symbols = new CheckBox { Content = "Sonderzeichen" };
        var charset = new UniformGrid { Columns = 2, Children = { upper, lower, numbers, symbols } };
        var hint = new TextBlock { Text = "Wähle mindestens eine Zeichenart.", IsVisible = false };
        hint.Classes.Add("error");
        var apply = new Button { Content = "Generieren und einsetzen" };
        apply.Classes.Add("primary");
        var panel = new StackPanel
        {
            Spacing = 8, MinWidth = 280,
            Children = { new TextBlock { Text = "Länge" }, length, charset, hint, apply }
        };
        panel.Children[0].Classes.Add("label");
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = panel };
        var button = new Button
        {
            Content = "Passwort generieren…", Classes = { "quiet" }, Flyout = flyout,
            IsVisible = !input.IsReadOnly, Margin = new Avalonia.Thickness(0, 4, 0, 0)
        };
        Avalonia.Automation.AutomationProperties.SetName(button, "Passwort für „" + field.Label + "“ generieren");
        // While set, Opening keeps the choices already in the flyout instead of reloading saved
        // preferences, so reopening after help keeps unsaved changes.
        bool returningFromHelp = false;
        flyout.Opening += (_, _) =>
        {
            if (returningFromHelp)
                return;
            var options = Preferences.GetGeneratorOptions();
            length.Value = options.Length;
            upper.IsChecked = options.Uppercase;
            lower.IsChecked = options.Lowercase;
            numbers.IsChecked = options.Numbers;
            symbols.IsChecked = options.Symbols;
            UpdateOptions();
        };
        flyout.Opened += (_, _) => length.Focus();
        // Tunnel routing lets the panel see F1 before the focused child inside it handles the key.
        panel.AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (e is not null && e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None &&
                OpenGeneratorHelpAsync is { } openHelp)
            {
                e.Handled = true;
                flyout.Hide();
                await openHelp();
                // During the await the field may have become read-only, hidden or detached, so the
                // flyout reopens only if it still applies.
                if (!input.IsReadOnly && button.IsEffectivelyVisible &&
                    TopLevel.GetTopLevel(button) is not null)
                {
                    returningFromHelp = true;
                    // The flag stays set only for the ShowAt call and is reset even if ShowAt
                    // throws.
                    try { flyout.ShowAt(button); }
                    finally { returningFromHelp = false; }
                }
            }
        }, RoutingStrategies.Tunnel);
        length.ValueChanged += (_, _) => UpdateOptions();
        foreach (var checkBox in new[] { upper, lower, numbers, symbols })
            checkBox.IsCheckedChanged += (_, _) => UpdateOptions();
        void UpdateOptions()
        {
            var options = CurrentOptions();
            // The hint appears when no character type is checked, and Apply is enabled only for
            // options the generator accepts.
            hint.IsVisible = !options.HasCharacterTypes();
            apply.IsEnabled = options.IsValid();
        }
        // An empty length box counts as 0, which IsValid is left to reject.
        PasswordGeneratorOptions CurrentOptions() => new(
            (int)(length.Value ?? 0), upper.IsChecked == true, lower.IsChecked == true,
            numbers.IsChecked == true, symbols.IsChecked == true);
        // Leaving edit mode hides the button and closes an open flyout.
        input.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.IsReadOnlyProperty)
            {
                button.IsVisible = !input.IsReadOnly;
                if (input.IsReadOnly) flyout.Hide();
            }
        };
        apply.Click += (_, _) =>
        {
            var options = CurrentOptions();
            // Re-checked because edit mode or options may have changed since the button was
            // enabled.
            if (input.IsReadOnly || !options.IsValid()) return;
            string password = PasswordGenerator.Generate(options);
            // The eye toggle is unchecked before the new password is inserted.
            reveal.IsChecked = false; input.Text = password;
            // Options are remembered only after a password has actually been generated and
            // inserted.
            Preferences.RememberGeneratorOptions(options);
            flyout.Hide(); input.Focus();
        };
        return button;
    }
}
