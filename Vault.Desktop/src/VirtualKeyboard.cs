/*
 * Provides an on-screen keyboard shown in a flyout that edits a text box at its caret or
 * selection. Connect binds one keyboard to a button for good and keeps the button in step with the
 * field's read-only state. Show instead builds a fresh keyboard on each call and detaches it once
 * closed. The layout is built on first opening, and the three toggles relabel every character key
 * through UpdateKeys. A key press inserts the key's current label through Insert, which composes
 * dead accents, and all edits pass through ReplaceSelection, which honours MaxLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vault.Desktop;

/// <summary>
/// In-window German (QWERTZ) on-screen keyboard that edits a text box at its caret.
/// </summary>
internal sealed class VirtualKeyboard
{
    /// <summary>
    /// Parsed once and shared by every button that SetButtonIcon decorates.
    /// </summary>
    private static readonly Geometry Icon =
        Geometry.Parse("M1 4 H23 V20 H1 Z M3 6 V18 H21 V6 Z M5 8 H7 V10 H5 Z M9 8 H11 V10 H9 Z M13 8 H15 V10 H13 Z M17 8 H19 V10 H17 Z M5 11 H7 V13 H5 Z M9 11 H11 V13 H9 Z M13 11 H15 V13 H13 Z M17 11 H19 V13 H17 Z M7 14 H17 V16 H7 Z");

    internal static void Connect(TextBox input, Button button, string fieldName)
    {
        var keyboard = new VirtualKeyboard(input);
        SetButtonIcon(button);
        button.VerticalAlignment = VerticalAlignment.Stretch;

        FlyoutBase.SetAttachedFlyout(button, keyboard.flyout);
        // The keyboard opens only while the field is writable and the button sits in a window; its
        // flyout is reused on every click.
        button.Click += (_, _) => { if (!input.IsReadOnly && TopLevel.GetTopLevel(button) is { } owner) keyboard.ShowAt(owner); };

        var description = "Bildschirmtastatur für „" + fieldName + "“";
        AutomationProperties.SetName(button, description);
        // Lets the read-only tooltip still appear while Update has disabled the button.
        ToolTip.SetShowOnDisabled(button, true);
        input.PropertyChanged += (_, e) => { if (e.Property == TextBox.IsReadOnlyProperty) Update(); };
        // Called once right away so the initial enabled state and tooltip match the field before
        // any property change arrives.
        Update();
        void Update()
        {
            button.IsEnabled = !input.IsReadOnly;
            ToolTip.SetTip(button, input.IsReadOnly ? description + " (Feld ist schreibgeschützt)" : description);
            // Closes an already open keyboard as soon as the field turns read-only.
            if (input.IsReadOnly) keyboard.flyout.Hide();
        }
    }

    internal static void SetButtonIcon(Button button)
    {
        button.Content = new PathIcon { Width = 19, Height = 19, Data = Icon, IsHitTestVisible = false };
        button.Width = 38;
        button.MinHeight = 34;
        button.Padding = new Thickness(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
    }

    internal static void Show(TextBox input, Button button, TopLevel owner)
    {
        // Hides whichever flyout is attached, whether from Connect or an earlier Show, so only one
        // keyboard is open for this button.
        FlyoutBase.GetAttachedFlyout(button)?.Hide();
        var keyboard = new VirtualKeyboard(input);
        FlyoutBase.SetAttachedFlyout(button, keyboard.flyout);
        // Detaching on close means the next Show starts over with a new layout and cleared state.
        keyboard.flyout.Closed += (_, _) => FlyoutBase.SetAttachedFlyout(button, null);
        keyboard.ShowAt(owner);
    }

    private void ShowAt(TopLevel owner)
    {
        // With a Border named KeyboardAnchor the flyout sits on its top edge, right-aligned.
        // Otherwise it keeps the centred placement set in the constructor.
        if (owner.FindControl<Border>("KeyboardAnchor") is { } anchor)
        {
            flyout.Placement = PlacementMode.TopEdgeAlignedRight;
            flyout.ShowAt(anchor);
        }
        else flyout.ShowAt(owner);
    }

    private readonly TextBox input;
    private readonly Flyout flyout;
    private readonly ToggleButton shift = new() { Content = "Umschalt" };
    private readonly ToggleButton caps = new() { Content = "Feststell" };
    private readonly ToggleButton altGr = new() { Content = "Alt Gr" };
    /// <summary>
    /// One entry per character key, holding its button and its normal, shifted and AltGr symbols.
    /// Alt is empty when the layout item has only two characters.
    /// </summary>
    private readonly List<(Button Key, string Primary, string Shifted, string Alt)> characters = new();
    private readonly TextBlock accentHint = new() { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Pending dead accent (^, ` or ´) waiting for the next key, or null.
    /// </summary>
    private string? accent;

    private VirtualKeyboard(TextBox input)
    {
        this.input = input;
        flyout = new Flyout
        {
            Placement = PlacementMode.Center,
            FlyoutPresenterClasses = { "virtual-keyboard" }
        };
        flyout.Opening += (_, _) =>
        {
            // The content is built only on the first opening, but every opening clears the toggles
            // and any pending accent.
            flyout.Content ??= BuildLayout();
            shift.IsChecked = caps.IsChecked = altGr.IsChecked = false;
            SetAccent(null);
            UpdateKeys();
        };
    }

    private StackPanel BuildLayout()
    {
        var panel = new StackPanel { Width = 598, Spacing = 5 };
        panel.Children.Add(new TextBlock { Text = "Bildschirmtastatur · Deutsch (QWERTZ)", Classes = { "label" } });

        // Each space-separated item lists the normal, shifted and optional AltGr symbol, so "7/{"
        // gives 7, / and {.
        AddRow(panel, CreateKeys("^° 1! 2\"² 3§³ 4$ 5% 6& 7/{ 8([ 9)] 0=} ß?\\ ´`"), ActionKey("⌫", "Rücktaste", DeleteBackward), 1.6);
        AddRow(panel, CreateKeys("qQ@ wW eE€ rR tT zZ uU iI oO pP üÜ +*~"), null, 1, .52);
        AddRow(panel, CreateKeys("aA sS dD fF gG hH jJ kK lL öÖ äÄ #'"), null, 1, .78);
        AddRow(panel, CreateKeys("<>| yY xX cC vV bB nN mMµ ,; .: -_"), null, 1, 1.04);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        foreach (var toggle in new[] { shift, caps, altGr })
        {
            toggle.IsCheckedChanged += (_, _) => UpdateKeys();
            bottom.Children.Add(toggle);
        }

        var space = ActionKey("Leerzeichen", "Leerzeichen", () => Insert(" "));
        space.Width = 150;
        space.HorizontalContentAlignment = HorizontalAlignment.Center;
        bottom.Children.Add(space);
        bottom.Children.Add(ActionKey("←", "Ein Zeichen nach links", () => MoveCaret(-1)));
        bottom.Children.Add(ActionKey("→", "Ein Zeichen nach rechts", () => MoveCaret(1)));
        bottom.Children.Add(ActionKey("Entf", "Zeichen rechts löschen", DeleteForward));
        panel.Children.Add(bottom);

        var done = ActionKey("Fertig", "Tastatur schließen", CloseKeyboard);
        done.Classes.Add("primary");
        var footer = new Grid { ColumnDefinitions = new("*,Auto") };
        footer.Children.Add(accentHint);
        footer.Children.Add(done);
        Grid.SetColumn(done, 1);
        panel.Children.Add(footer);
        return panel;
    }

    /// <summary>
    /// This is an iterator, so keys are created and added to characters only when AddRow enumerates
    /// them. A click inserts whatever label UpdateKeys last set on the key.
    /// </summary>
    private IEnumerable<Button> CreateKeys(string layout)
    {
        foreach (var item in layout.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var primary = item[0].ToString();
            var shifted = item[1].ToString();
            var alt = item.Length == 3 ? item[2].ToString() : "";
            var key = new Button { Padding = new Thickness(0) };
            key.Click += (_, _) => Insert((string)key.Content!);
            characters.Add((key, primary, shifted, alt));
            yield return key;
        }
    }

    /// <summary>
    /// Every row totals 14.6 star units so that keys line up across rows. In row two, the .52
    /// indent plus 12 keys leaves a filler of 14.6 − 13 + .48 = 2.08. In row one, 13 keys plus the
    /// 1.6 backspace make 14.6.
    /// </summary>
    private static void AddRow(StackPanel rows, IEnumerable<Button> keys, Button? end = null,
        double endWidth = 1, double indent = 0)
    {
        var row = new Grid { ColumnSpacing = 4 };
        void Add(double width, Button? key = null)
        {
            if (key is not null)
            {
                key.MinHeight = 34;
                key.HorizontalAlignment = HorizontalAlignment.Stretch;
                key.HorizontalContentAlignment = HorizontalAlignment.Center;
                // The column index is read before the definition is added, so the key lands in the
                // column created just below.
                Grid.SetColumn(key, row.ColumnDefinitions.Count);
                row.Children.Add(key);
            }
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(width, GridUnitType.Star)));
        }
        if (indent > 0) Add(indent);
        foreach (var key in keys) Add(1, key);
        if (end is not null) Add(endWidth, end);
        else Add(14.6 - row.ColumnDefinitions.Count + (indent > 0 ? 1 - indent : 0));
        rows.Children.Add(row);
    }

    private static Button ActionKey(string label, string description, Action action)
    {
        var button = new Button { Content = label, MinHeight = 34 };
        AutomationProperties.SetName(button, description);
        button.Click += (_, _) => action();
        return button;
    }

    private void UpdateKeys()
    {
        foreach (var (key, primary, shifted, alt) in characters)
        {
            var isShift = shift.IsChecked == true;
            // Caps Lock inverts Shift for letters only, and not for ß. With both on, the "a" key
            // shows "a".
            if (caps.IsChecked == true && char.IsLetter(primary[0]) && primary != "ß") isShift = !isShift;
            // AltGr together with Shift turns ß into capital ẞ. AltGr alone falls back to the
            // shift or normal symbol on keys without a third symbol.
            var value = altGr.IsChecked == true && shift.IsChecked == true && primary == "ß" ? "ẞ" :
                altGr.IsChecked == true && alt.Length > 0 ? alt : isShift ? shifted : primary;
            key.Content = value;
            AutomationProperties.SetName(key, value);
        }
    }

    private void Insert(string character)
    {
        // Clicks are ignored while the field cannot be edited or is not on screen.
        if (input.IsReadOnly || !input.IsEffectivelyEnabled || !input.IsEffectivelyVisible ||
            TopLevel.GetTopLevel(input) is null) return;
        var combining = accent switch { "^" => "\u0302", "`" => "\u0300", "´" => "\u0301", _ => "" };
        if (accent is not null)
        {
            var combined = (character + combining).Normalize(System.Text.NormalizationForm.FormC);
            var output = character == " " || character == accent ? accent :
                combined.Length < character.Length + combining.Length ? combined : accent + character;
            // The accent stays pending when MaxLength rejects the insertion.
            if (ReplaceSelection(output)) SetAccent(null);
        }
        else if (character == "^" || character == "`" || character == "´") SetAccent(character);
        else ReplaceSelection(character);
        // Shift and AltGr release after each key, while Caps Lock stays on.
        shift.IsChecked = altGr.IsChecked = false;
    }

    private void SetAccent(string? value)
    {
        accent = value;
        accentHint.Text = value is null ? "" :
            value + " mit einem Buchstaben kombinieren oder mit Leerzeichen einsetzen.";
    }

    private void DeleteBackward() => Delete(true);
    private void DeleteForward() => Delete(false);

    private void Delete(bool before)
    {
        // While an accent is pending, a delete only cancels that accent.
        if (accent is not null)
        {
            SetAccent(null);
            return;
        }
        var (start, end) = Selection();
        if (start == end)
        {
            // An empty selection is widened to the neighbouring text-element boundary so a base
            // letter and its combining marks go together. At position 0 backwards, the target is 0
            // and nothing is removed.
            var target = AdjacentCaret(start, before ? -1 : 1);
            input.SelectionStart = Math.Min(start, target);
            input.SelectionEnd = Math.Max(end, target);
        }
        ReplaceSelection("");
    }

    private void MoveCaret(int direction)
    {
        var (start, end) = Selection();
        // A selection collapses to its left or right edge instead of moving further.
        var target = start != end ? (direction < 0 ? start : end) : AdjacentCaret(start, direction);
        SetCaret(target);
    }

    private int AdjacentCaret(int position, int direction)
    {
        var text = input.Text ?? "";
        var positions = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        // ParseCombiningCharacters returns the start index of each text element. With no earlier
        // start the result is 0, and with no later one it is the text length.
        return direction < 0 ? positions.LastOrDefault(index => index < position) :
            positions.FirstOrDefault(index => index > position, text.Length);
    }

    private (int Start, int End) Selection() =>
        (Math.Min(input.SelectionStart, input.SelectionEnd), Math.Max(input.SelectionStart, input.SelectionEnd));

    private bool ReplaceSelection(string value)
    {
        if (input.IsReadOnly) return false;
        var text = input.Text ?? "";
        var (start, end) = Selection();
        // MaxLength 0 means no limit. With MaxLength 5, five characters, two selected and one
        // inserted, 5 − 2 + 1 = 4 passes.
        if (input.MaxLength > 0 && text.Length - (end - start) + value.Length > input.MaxLength) return false;
        input.Text = string.Concat(text.AsSpan(0, start), value, text.AsSpan(end));
        // The caret ends just after the inserted value, or at the deletion point when the value is
        // empty.
        SetCaret(start + value.Length);
        return true;
    }

    /// <summary>
    /// Setting both selection ends and the caret to one index collapses any selection.
    /// </summary>
    private void SetCaret(int position) => input.SelectionStart = input.SelectionEnd = input.CaretIndex = position;

    private void CloseKeyboard()
    {
        // A pending accent is written out as itself before closing, if it still fits, and focus
        // then returns to the field.
        if (accent is not null && ReplaceSelection(accent)) SetAccent(null);
        flyout.Hide();
        input.Focus();
    }
}
