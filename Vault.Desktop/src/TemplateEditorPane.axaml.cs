/*
 * Edits one entry template at a time through a mutable TemplateDraft copy, and each edit marks the
 * pane dirty. Saving builds a complete replacement library array and hands it to SaveLibraryAsync.
 * A null status from that call means success: the pane then adopts the array and reopens the saved
 * or chosen template. Opening another template, starting a new one or closing goes through
 * ResolveDraftAsync, which asks the window whether to save or discard pending edits. Field rows
 * are reordered by dragging their grip, with timed auto-scroll near the viewport edges, or with
 * Up/Down; the draft's field list and the row controls are always moved together.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>Editor pane for user-defined entry templates.</summary>
public sealed partial class TemplateEditorPane : UserControl
{
    /// <summary>
    /// Maps a template id to the ids of its fields that hold stored values. It stays null until
    /// SetUsage runs, and until then no field counts as filled.
    /// </summary>
    private ILookup<string, string>? filledFields;
    /// <summary>
    /// True while StoreAsync awaits the save callback. During that time it blocks a second store,
    /// disables Save and makes ResolveDraftAsync refuse.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Vertical distance the pointer must move from the press before the press becomes a drag. A
    /// release before that moves nothing.
    /// </summary>
    private const double DragThreshold = 5;
    /// <summary>
    /// Height of the bands at the top and bottom of the viewport that auto-scroll during a drag. At
    /// 12 per 35 ms tick this scrolls about 343 units per second.
    /// </summary>
    private const double ScrollEdge = 24;
    private const double ScrollStep = 12;
    /// <summary>
    /// Null whenever no grip is pressed. Every path out of a drag clears it through
    /// CancelFieldDrag.
    /// </summary>
    private FieldDrag? fieldDrag;
    private readonly DispatcherTimer fieldScrollTimer = new() { Interval = TimeSpan.FromMilliseconds(35) };
    /// <summary>
    /// Six 3×3 squares in two columns and three rows, drawn as the drag grip icon.
    /// </summary>
    private static readonly Geometry GripShape = Geometry.Parse(
        "M0,0 H3 V3 H0 Z M6,0 H9 V3 H6 Z M0,6 H3 V9 H0 Z M6,6 H9 V9 H6 Z M0,12 H3 V15 H0 Z M6,12 H9 V15 H6 Z");

    /// <summary>Persists the complete replacement library supplied by the window.</summary>
    internal Func<ImmutableArray<EntryTemplate>, Task<string?>>? SaveLibraryAsync { get; set; }
    /// <summary>Prompts the user through the window; yields null when cancelled.</summary>
    internal Func<string, string, string, string, Task<string?>>? AskAsync { get; set; }
    /// <summary>Asks whether unsaved template changes should be discarded.</summary>
    internal Func<Task<string>>? AskAboutDraftAsync { get; set; }
    /// <summary>Raised when the editor pane should close.</summary>
    internal event Action? CloseRequested;
    /// <summary>
    /// Set by MarkChanged and cleared only by OpenDraft, so it also survives a failed save.
    /// </summary>
    internal bool IsDirty { get; private set; }

    public TemplateEditorPane()
    {
        InitializeComponent();
        fieldScrollTimer.Tick += ScrollDraggedField;
        // Cancelling on detach releases pointer capture and stops the scroll timer when the pane
        // leaves the window.
        DetachedFromVisualTree += (_, _) => CancelFieldDrag();
        TemplateName.MaxLength = EntryTemplates.MaxLabelLength;
        TemplateName.TextChanged += (_, _) =>
        {
            // OpenDraft replaces the draft before setting the text box, so the name matches and
            // loading a template does not mark the pane dirty.
            if (draft is { } current && current.Name != TemplateName.Text)
            {
                current.Name = TemplateName.Text ?? "";
                MarkChanged();
            }
        };
        // One add button is created per field kind; each passes its label along as the default
        // field name.
        foreach (var (kind, label) in MainWindow.EntryFieldTypes)
        {
            var button = new Button { Content = label };
            AutomationProperties.SetName(button, "Feld " + label + " hinzufügen");
            button.Click += (_, _) => AddField(kind, label);
            FieldTypes.Children.Add(button);
        }
    }

    /// <summary>Loads fully validated library definitions.</summary>
    internal void Load(ImmutableArray<EntryTemplate> definitions, bool newTemplate)
    {
        templates = definitions;
        // An empty library makes FirstOrDefault return null, which opens a blank draft just as
        // newTemplate does.
        OpenDraft(newTemplate ? null : SortedTemplates().FirstOrDefault(), refreshPicker: true);
    }
    /// <summary>Lets the library manager protect templates referenced by entries.</summary>
    internal void SetUsage(HashSet<string> used, ILookup<string, string> filled)
    {
        usedTemplates = used;
        filledFields = filled;
        // Rows are rebuilt because the remove and mask lock states depend on this usage data.
        RefreshFields();
    }
    internal void FocusName() => TemplateName.Focus();

    private ImmutableArray<EntryTemplate> templates = ImmutableArray<EntryTemplate>.Empty;
    private IEnumerable<EntryTemplate> SortedTemplates() => templates.OrderBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase);
    private TemplateDraft? draft;
    /// <summary>
    /// Alias of draft used by the editing and saving paths.
    /// </summary>
    private TemplateDraft? Selected => draft;
    /// <summary>
    /// Library entry the draft came from, or null for an unsaved new template. It decides between
    /// Add and Replace on save and whether removal is possible.
    /// </summary>
    private EntryTemplate? original;
    private void OpenDraft(EntryTemplate? template, bool refreshPicker = false)
    {
        original = template;
        // A blank draft gets a fresh id each time it opens.
        var editable = template ?? new EntryTemplate(NewTemplateId(), "", ImmutableArray<EntryField>.Empty);
        draft = new TemplateDraft(editable);
        TemplateName.Text = editable.Name;
        if (refreshPicker) UpdateTemplatePicker();
        IsDirty = false;
        EditorStatus.Text = "";
        RefreshFields();
    }

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens.
    /// </summary>
    private static string NewTemplateId() => "custom-" + Guid.NewGuid().ToString("N");
    private HashSet<string> usedTemplates = [];
    private void UpdateTemplatePicker()
    {
        // The flyout is rebuilt whenever the library array changes, and the button is disabled
        // when there is nothing to pick.
        EditTemplate.IsEnabled = !templates.IsEmpty;
        EditTemplate.Flyout = new MenuFlyout
        {
            ItemsSource = SortedTemplates().Select(template =>
            {
                var item = new MenuItem { Header = template.Name };
                item.Click += async (_, _) =>
                {
                    // Picking the template already open does nothing. Otherwise the draft must be
                    // saved or discarded first.
                    if (template.Id != original?.Id && await ResolveDraftAsync())
                    {
                        // The template is looked up again by id because resolving the draft may
                        // have saved and replaced the library array.
                        OpenDraft((templates.First(candidate => candidate.Id == template.Id)));
                        FocusName();
                    }
                };
                return item;
            }).ToArray()
        };
    }

    private async void NewClicked(object? sender, RoutedEventArgs e)
    {
        if (!await ResolveDraftAsync()) return;
        OpenDraft(null);
        FocusName();
    }

    private void RefreshFields()
    {
        // The drag is cancelled first because the dragged row is about to be discarded.
        CancelFieldDrag();
        FieldsList.Children.Clear();
        // With no draft the list stays empty and UpdateActions is skipped.
        if (Selected is not { } current) return;

        foreach (var field in current.Fields)
        {
            FieldsList.Children.Add(CreateFieldRow(current, field));
        }
        UpdateActions();
    }

    private void UpdateActions()
    {
        SaveTemplate.IsEnabled = IsDirty && !saving;
        // Add buttons lock once the draft reaches EntryTemplates.MaxFields.
        FieldTypes.IsEnabled = draft is { Fields.Count: < EntryTemplates.MaxFields };
        var inUse = original?.Id is { } id && usedTemplates.Contains(id);
        // Removal requires a saved template that no entry uses and no pending edits. The tooltip
        // explains the in-use case even on the disabled button.
        RemoveTemplate.IsEnabled = original is not null && !inUse && !IsDirty;
        ToolTip.SetTip(RemoveTemplate, inUse ? "Diese Vorlage wird von einem Eintrag verwendet." : null);
        ToolTip.SetShowOnDisabled(RemoveTemplate, true);
    }

    private Grid CreateFieldRow(TemplateDraft template, FieldDraft field)
    {
        var label = new TextBox { Text = field.Label, MaxLength = EntryTemplates.MaxLabelLength, IsUndoEnabled = false };
        // An ILookup yields an empty sequence for an unknown key, so a new template never has
        // filled fields.
        var hasStoredValue = filledFields is null ? false : filledFields[template.Id].Contains(field.Id);
        // Password fields stay masked. A field that was secret when loaded and still holds a value
        // cannot be unmasked, but an unmasked filled field may still be masked.
        var masked = new CheckBox
        {
            IsChecked = field.IsSecret,
            IsEnabled = field.Kind != EntryFieldKind.Password && (!hasStoredValue || !field.WasSecret),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A field that still holds a stored value cannot be removed.
        var remove = new Button { Content = "×", IsEnabled = !hasStoredValue, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(remove, hasStoredValue ? "In diesem Feld ist noch ein Wert gespeichert." : "Feld entfernen");
        ToolTip.SetShowOnDisabled(remove, true);
        ToolTip.SetTip(masked, field.Kind == EntryFieldKind.Password ? "Passwortfelder sind immer verdeckt." : null);
        ToolTip.SetShowOnDisabled(masked, true);
        AutomationProperties.SetName(label, "Feldname");
        AutomationProperties.SetName(masked, "Feld verdecken");
        AutomationProperties.SetName(remove, "Feld entfernen");
        label.TextChanged += (_, _) =>
        {
            var text = label.Text ?? "";
            if (field.Label == text) return;
            field.Label = text;
            MarkChanged();
        };
        masked.IsCheckedChanged += (_, _) =>
        {
            field.IsSecret = masked.IsChecked == true;
            MarkChanged();
        };
        remove.Click += (_, _) =>
        {
            // Fields and row controls share one order, so the same index removes both. A row whose
            // field is already gone is ignored.
            var index = template.Fields.IndexOf(field);
            if (index < 0) return;
            CancelFieldDrag();
            template.Fields.RemoveAt(index);
            FieldsList.Children.RemoveAt(index);
            // Focus moves to the name box because the focused remove button disappears with its
            // row.
            TemplateName.Focus();
            MarkChanged();
        };

        Grid.SetColumn(label, 1);
        Grid.SetColumn(masked, 2);
        Grid.SetColumn(remove, 3);
        // Columns hold the grip (34), label, mask box (72) and remove button (36). The grip stays
        // in column 0 by default.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,72,36"), ColumnSpacing = 6 };
        row.Children.Add(label);
        row.Children.Add(masked);
        row.Children.Add(remove);
        // The grip is added last so Children[0] remains the label box that AddField focuses.
        row.Children.Add(CreateFieldGrip(row, label));
        return row;
    }

    private void AddField(EntryFieldKind kind, string label)
    {
        if (draft is not { Fields.Count: < EntryTemplates.MaxFields } template) return;

        var suggestedLabel = label;
        // The suffix loop picks the first free name, comparing trimmed labels without case. With
        // "Label" and "Label 2" present, the new field becomes "Label 3".
        for (var suffix = 2; template.Fields.Any(field => string.Equals(field.Label.Trim(), suggestedLabel, StringComparison.OrdinalIgnoreCase)); suffix++)
        {
            suggestedLabel = label + " " + suffix;
        }
        // Password fields start secret. The last constructor flag is false for password and URL
        // kinds and true for all others.
        var newField = new FieldDraft(new EntryField(Guid.NewGuid().ToString("N"), suggestedLabel, kind == EntryFieldKind.Password, kind != EntryFieldKind.Password && kind != EntryFieldKind.Url) { Kind = kind });
        template.Fields.Add(newField);
        var row = CreateFieldRow(template, newField);
        FieldsList.Children.Add(row);
        MarkChanged();
        // Focusing and selecting the label lets the user overtype the suggested name at once.
        if (row.Children[0] is TextBox name)
        {
            name.Focus();
            name.SelectAll();
        }
        row.BringIntoView();
    }

    private void MarkChanged()
    {
        IsDirty = true;
        // Any edit clears the message left by a failed save.
        EditorStatus.Text = "";
        UpdateActions();
    }

    private async void SaveClicked(object? sender, RoutedEventArgs e) => await SaveDraftAsync();
    private async Task<bool> SaveDraftAsync()
    {
        // A clean draft counts as saved, so ResolveDraftAsync can proceed without storing.
        if (!IsDirty) return true;
        if (Selected is not { } current) return false;
        var updatedTemplate = current.Build();
        var updated = original is null ? templates.Add(updatedTemplate) : templates.Replace(original, updatedTemplate);
        return await StoreAsync(updated, updatedTemplate);
    }

    private async void SaveAsClicked(object? sender, RoutedEventArgs e)
    {
        if (Selected is not { } current || AskAsync is not { } ask) return;
        var currentName = current.Name.Trim();
        // An existing template is suggested as a copy. Its name is cut to 92 characters before "
        // (Kopie)" is appended, so the suggestion stays within 100 characters.
        var suggestion = original is null ? currentName : currentName[..Math.Min(currentName.Length, 92)] + " (Kopie)";
        var name = await ask("Vorlage speichern unter", "Name der neuen Vorlage", "Speichern", suggestion);
        if (name is null) return;
        // The copy gets a new template id but keeps the field ids. The original stays unchanged in
        // the library and the copy opens after storing.
        var template = current.Build() with { Id = NewTemplateId(), Name = name };
        await StoreAsync(templates.Add(template), template);
    }

    private async void RemoveTemplateClicked(object? sender, RoutedEventArgs e)
    {
        // The conditions are checked again because the button state may be stale. A null answer
        // from the prompt means the user cancelled.
        if (IsDirty || original is not { } template || usedTemplates.Contains(template.Id)
            || AskAsync is not { } ask || await ask("Vorlage entfernen", "„" + template.Name + "“ aus der Vorlagenbibliothek entfernen?", "Entfernen", null!) is null)
            return;

        var updated = templates.Remove(template);
        // After removal, the alphabetically first remaining template opens, or a blank draft if
        // none remain.
        await StoreAsync(updated, updated.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault());
    }

    private async Task<bool> StoreAsync(ImmutableArray<EntryTemplate> updated, EntryTemplate? selection)
    {
        // Returns false without storing when a save is already running or no save callback is set.
        if (saving || SaveLibraryAsync is not { } save) return false;
        CancelFieldDrag();
        saving = true;
        // The whole pane is disabled during the save, and finally re-enables it even when the
        // callback throws.
        IsEnabled = false;
        EditorStatus.Text = "";
        string? status;
        try
        {
            status = await save(updated);
        }
        finally
        {
            IsEnabled = true;
            saving = false;
        }
        // A non-null status is an error message. The draft, original and dirty flag stay as they
        // were so the user can retry.
        if (status is not null)
        {
            EditorStatus.Text = status;
            return false;
        }
        templates = updated;
        OpenDraft(selection, refreshPicker: true);
        FocusName();
        return true;
    }

    /// <summary>
    /// Returns true when the caller may leave the current draft. Only the answers "save" and
    /// "discard" allow that, and a failed save keeps the draft open.
    /// </summary>
    internal async Task<bool> ResolveDraftAsync()
    {
        if (saving) return false;
        if (!IsDirty) return true;
        if (AskAboutDraftAsync is not { } ask) return false;
        return await ask() switch
        {
            "save" => await SaveDraftAsync(),
            "discard" => true,
            _ => false
        };
    }

    private async void CloseClicked(object? sender, RoutedEventArgs e)
    {
        if (await ResolveDraftAsync()) CloseRequested?.Invoke();
    }

    private Button CreateFieldGrip(Grid row, TextBox name)
    {
        var grip = new Button
        {
            Classes = { "quiet" },
            Content = new PathIcon { Width = 10, Height = 16, Data = GripShape },
            Cursor = new Cursor(StandardCursorType.SizeAll),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0),
            Width = 34
        };
        ToolTip.SetTip(grip, "Zum Umsortieren ziehen oder die Pfeiltasten verwenden.");
        void UpdateGripName()
        {
            AutomationProperties.SetName(grip, string.IsNullOrWhiteSpace(name.Text)
                ? "Feld verschieben"
                : "Feld „" + name.Text + "“ verschieben");
        }
        UpdateGripName();
        name.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBox.TextProperty) UpdateGripName();
        };
        // Press and release are handled in the tunnel phase so the grip sees them before the
        // button's own click handling.
        grip.AddHandler(InputElement.PointerPressedEvent, (_, e) => StartFieldDrag(row, grip, e), RoutingStrategies.Tunnel);
        grip.PointerMoved += MoveDraggedField;
        grip.AddHandler(InputElement.PointerReleasedEvent, (_, e) => DropDraggedField(e), RoutingStrategies.Tunnel);
        // Capture lost elsewhere ends the drag only if this grip owns it.
        grip.PointerCaptureLost += (_, _) => { if (fieldDrag?.Grip == grip) CancelFieldDrag(); };
        grip.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && fieldDrag is not null)
            {
                CancelFieldDrag();
                e.Handled = true;
                return;
            }
            // Arrow keys reorder only while no pointer drag runs. MoveField ignores out-of-range
            // targets, so Up on the first row does nothing.
            if (e.Key != Key.Up && e.Key != Key.Down || fieldDrag is not null) return;
            var index = FieldsList.Children.IndexOf(row);
            var target = e.Key == Key.Up ? -1 : 1;
            MoveField(index, index + target);
            grip.BringIntoView();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        return grip;
    }

    private void StartFieldDrag(Grid row, Button grip, PointerPressedEventArgs e)
    {
        // Dragging needs at least two rows and the left button, and only one drag may run at a
        // time.
        if (fieldDrag is not null || FieldsList.Children.Count < 2 || !e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
        grip.Focus();
        // Origin and later positions are taken relative to FieldsScroll, the coordinate space used
        // by the viewport and drop-slot checks.
        fieldDrag = new(row, grip, e.Pointer, e.GetPosition(FieldsScroll));
        // Capture sends move and release events to the grip even when the pointer leaves it.
        e.Pointer.Capture(grip);
        e.Handled = true;
    }

    private void MoveDraggedField(object? sender, PointerEventArgs e)
    {
        if (fieldDrag is not { } drag || e.Pointer != drag.Pointer) return;
        drag.Position = e.GetPosition(FieldsScroll);
        // The row dims and auto-scroll starts only after the threshold, so a plain click on the
        // grip leaves the layout alone.
        if (!drag.Started && Math.Abs(drag.Position.Y - drag.Origin.Y) >= DragThreshold)
        {
            drag.Started = true;
            drag.Row.Opacity = 0.55;
            fieldScrollTimer.Start();
        }
        if (drag.Started) ShowFieldDropMarker(drag);
        e.Handled = true;
    }

    private void DropDraggedField(PointerReleasedEventArgs e)
    {
        if (fieldDrag is not { } drag || e.Pointer != drag.Pointer) return;
        var current = FieldsList.Children.IndexOf(drag.Row);
        // Slot -1 means no move: the drag never started or the release fell outside the viewport.
        var slot = drag.Started ? GetDropSlot(e.GetPosition(FieldsScroll)) : -1;
        // Cancelling before moving restores opacity and releases capture.
        CancelFieldDrag();
        // The slot counts gaps before removal, so slots below the row shift up by one. With four
        // rows, dropping row 1 into slot 3 calls MoveField(1, 2).
        if (slot >= 0) MoveField(current, slot > current ? slot - 1 : slot);
        e.Handled = true;
    }

    private void CancelFieldDrag()
    {
        if (fieldDrag is not { } drag) return;
        fieldDrag = null;
        fieldScrollTimer.Stop();
        FieldDropMarker.IsVisible = false;
        drag.Row.Opacity = 1;
        if (drag.Pointer.Captured == drag.Grip) drag.Pointer.Capture(null);
    }

    private int GetDropSlot(Point position)
    {
        if (!IsInFieldsViewport(position)) return -1;
        // The scroll offset is added so the viewport point can be compared with row bounds inside
        // the scrolled list.
        var y = position.Y + FieldsScroll.Offset.Y;
        var children = FieldsList.Children;
        for (var index = 0; index < children.Count; index++)
        {
            // Returns the first row whose centre lies below the point. With centres 20, 60 and
            // 100, y = 70 gives slot 2.
            if (y < children[index].Bounds.Center.Y) return index;
        }
        return children.Count;
    }

    private bool IsInFieldsViewport(Point position) => new Rect(0, 0, FieldsScroll.Viewport.Width, FieldsScroll.Viewport.Height).Contains(position);

    private void ShowFieldDropMarker(FieldDrag drag)
    {
        var current = FieldsList.Children.IndexOf(drag.Row);
        var slot = GetDropSlot(drag.Position);
        // The marker is hidden for slots on either side of the dragged row, since dropping there
        // changes nothing.
        FieldDropMarker.IsVisible = slot >= 0 && slot != current && slot != current + 1;
        if (!FieldDropMarker.IsVisible) return;
        var children = FieldsList.Children;
        // The marker sits on the first row's top, on the last row's bottom, or centred in the gap
        // between the two rows around the slot.
        var top = slot == 0 ? children[0].Bounds.Top : slot == children.Count ? children[^1].Bounds.Bottom - FieldDropMarker.Height : (children[slot - 1].Bounds.Bottom + children[slot].Bounds.Top - FieldDropMarker.Height) / 2;
        Canvas.SetTop(FieldDropMarker, top);
        FieldDropMarker.Width = FieldsList.Bounds.Width;
    }

    private void ScrollDraggedField(object? sender, EventArgs e)
    {
        if (fieldDrag is not { } drag || !IsInFieldsViewport(drag.Position)) return;
        var height = FieldsScroll.Viewport.Height;
        var current = FieldsScroll.Offset.Y;
        // The largest offset is extent minus viewport height, never below zero.
        var maximum = Math.Max(0, FieldsScroll.Extent.Height - height);
        // With a viewport height of 300, a pointer at y = 290 is beyond 276 and scrolls down 12
        // per tick.
        var step = drag.Position.Y < ScrollEdge ? -ScrollStep
            : drag.Position.Y > height - ScrollEdge ? ScrollStep
            : 0;
        var target = Math.Clamp(current + step, 0, maximum);
        if (target == current) return;
        FieldsScroll.Offset = FieldsScroll.Offset.WithY(target);
        // The marker is repositioned because the rows moved under a stationary pointer.
        ShowFieldDropMarker(drag);
    }

    private void MoveField(int from, int to)
    {
        // Invalid or equal indices are ignored, so keyboard moves past either end are harmless.
        if (Selected is not { } current || from < 0 || from >= current.Fields.Count || from == to || to < 0 || to >= current.Fields.Count) return;
        var field = current.Fields[from];
        current.Fields.RemoveAt(from);
        current.Fields.Insert(to, field);
        // The row control moves with its field, keeping both collections in the same order.
        FieldsList.Children.Move(from, to);
        MarkChanged();
    }

    /// <summary>
    /// Mutable working copy of a template. Build trims the name and every label and wraps the
    /// freshly built array without copying it.
    /// </summary>
    private sealed class TemplateDraft(EntryTemplate source)
    {
        public string Id => source.Id;
        public string Name { get; set; } = source.Name;
        public List<FieldDraft> Fields { get; } = source.Fields.Select(field => new FieldDraft(field)).ToList();
        public EntryTemplate Build() => new(Id, Name.Trim(), ImmutableCollectionsMarshal.AsImmutableArray(Fields.Select(field => field.Build()).ToArray()));
    }

    private sealed class FieldDraft(EntryField source)
    {
        public string Id => source.Id;
        public EntryFieldKind Kind => source.Kind;
        /// <summary>
        /// Secret flag as loaded, which locks unmasking of filled fields.
        /// </summary>
        public bool WasSecret => source.IsSecret;
        public string Label { get; set; } = source.Label;
        public bool IsSecret { get; set; } = source.IsSecret;
        /// <summary>
        /// Only the label and secret flag change; id, kind and other data come from the loaded
        /// field.
        /// </summary>
        public EntryField Build() => source with { Label = Label.Trim(), IsSecret = IsSecret };
    }

    /// <summary>
    /// State of one pointer drag. Started turns true once the movement passes DragThreshold.
    /// </summary>
    private sealed class FieldDrag(Grid row, Button grip, IPointer pointer, Point origin)
    {
        public Grid Row { get; } = row;
        public Button Grip { get; } = grip;
        public IPointer Pointer { get; } = pointer;
        public Point Origin { get; } = origin;
        public Point Position { get; set; } = origin;
        public bool Started { get; set; }
    }
}
