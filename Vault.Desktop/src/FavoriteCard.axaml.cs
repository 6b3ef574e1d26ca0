/*
 * Shows one entry as a coloured note card on a board: its title, a preview of its filled field
 * values with clickable web links and masked secrets, a context menu and, for writable cards, an
 * appearance flyout plus resize and move grips. The committed look (colour, text size, size, board
 * position, field order) is held in `appearance`. Drags and key presses render a provisional
 * appearance through RenderAppearance, and CommitAppearanceAsync passes it to the saveAppearance
 * callback, adopting only the value it returns. The `saving` flag blocks new drags and commits
 * while a save is pending. Opening, deleting, copying and following links are raised as events for
 * the host to perform.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class FavoriteCard : UserControl
{
    /// <summary>
    /// Each colour maps to its shown label, a gradient brush for the card paper and a border brush.
    /// RenderAppearance looks colours up with First, so every FavoriteCardColor an appearance can
    /// carry needs a row here, or First throws InvalidOperationException.
    /// </summary>
    private static readonly (FavoriteCardColor Color, string Label, IBrush Paper, IBrush Border)[] Palette =
    [
        (FavoriteCardColor.Yellow, "Gelb", PaperGradient("#FFF3CC", "#F4DFA4"), Brush.Parse("#BB8B32")),
        (FavoriteCardColor.Green, "Grün", PaperGradient("#EFF7EB", "#D5E8D0"), Brush.Parse("#71A47E")),
        (FavoriteCardColor.Blue, "Blau", PaperGradient("#EFF4FF", "#D7E3FB"), Brush.Parse("#7B9DD1")),
        (FavoriteCardColor.Pink, "Rosa", PaperGradient("#FFF1F5", "#F4D8E3"), Brush.Parse("#C5839C")),
        (FavoriteCardColor.Lilac, "Flieder", PaperGradient("#F8F1FD", "#E9DAF6"), Brush.Parse("#9D84BD")),
        (FavoriteCardColor.Apricot, "Apricot", PaperGradient("#FFF1E4", "#F7D9BE"), Brush.Parse("#CC986E")),
    ];
    /// <summary>
    /// Runs diagonally from the top-left corner to three quarters of the way along the bottom edge,
    /// fading from the first colour to the second.
    /// </summary>
    private static LinearGradientBrush PaperGradient(string light, string paper) =>
        new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.75, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse(light), 0),
                new GradientStop(Color.Parse(paper), 1),
            },
        };

    private readonly Guid entryId;
    private readonly string notes = "";
    /// <summary>
    /// One pair per template field in template order, holding the entry's value or an empty string
    /// when the entry has no value for that field id; empty values are filtered out later by
    /// FilledFields.
    /// </summary>
    private readonly (EntryField Field, string Value)[] fields = [];
    /// <summary>
    /// Receives the entry id and a proposed appearance, and returns the appearance actually stored
    /// or null when nothing was saved; when the callback is null, CommitAppearanceAsync does
    /// nothing.
    /// </summary>
    private readonly Func<Guid, FavoriteCardAppearance, Task<FavoriteCardAppearance?>>? saveAppearance;
    /// <summary>
    /// Last committed appearance; provisional looks shown during drags are rendered without being
    /// stored here.
    /// </summary>
    private FavoriteCardAppearance appearance = FavoriteCardAppearance.Default;
    /// <summary>
    /// At most one of the two drag records is set at a time, because both start handlers refuse
    /// while either is active.
    /// </summary>
    private ResizeDrag? resizeDrag;
    private MoveDrag? moveDrag;
    /// <summary>
    /// True while a save is awaited; drag starts, keyboard moves and further commits are ignored
    /// meanwhile rather than queued.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Maps each underlined link Run in the current preview to its address; cleared and refilled by
    /// UpdatePreview and read by PreviewLinkAt.
    /// </summary>
    private readonly Dictionary<Run, Uri> previewLinks = [];
    private static readonly IBrush PreviewLinkBrush = Brush.Parse("#17477D");
    private static readonly Cursor PreviewLinkCursor = new(StandardCursorType.Hand);

    public FavoriteCard()
    {
        // Rendering the default appearance gives a card built without an entry a valid size,
        // colour and font.
        InitializeComponent();
        RenderAppearance(appearance);
    }

    internal FavoriteCard(
        Entry entry,
        EntryTemplate template,
        bool writable,
        Func<Guid, FavoriteCardAppearance, Task<FavoriteCardAppearance?>>? saveAppearance)
        : this()
    {
        entryId = entry.Id;
        this.saveAppearance = saveAppearance;
        appearance = entry.FavoriteAppearance ?? FavoriteCardAppearance.Default;
        CardTitle.Text = entry.Title;
        fields = template.Fields
            .Select(field => (field, entry.Fields.GetValueOrDefault(field.Id, "")))
            .ToArray();
        notes = entry.Notes;
        UpdatePreview();
        ConnectPreviewLinks();
        // Marking the event handled suppresses the built-in clipboard copy, so selected text
        // reaches the host only through CopyRequested.
        CardPreview.CopyingToClipboard += (_, e) =>
        {
            e.Handled = true;
            RequestCopy(CardPreview.SelectedText);
        };
        // Card and preview each get their own menu instance, built from the same data with
        // separate handlers.
        ContextMenu = CreateCardMenu(writable);
        CardPreview.ContextMenu = CreateCardMenu(writable);
        AutomationProperties.SetName(OpenCard, $"Eintrag „{entry.Title}“ öffnen");
        AutomationProperties.SetName(CustomizeCard, $"Farbe und Schrift für „{entry.Title}“");
        AutomationProperties.SetName(MoveGrip, $"Karte „{entry.Title}“ verschieben");
        // Read-only cards hide the three appearance controls and return before their handlers are
        // wired, so they cannot change appearance at all.
        CustomizeCard.IsVisible = ResizeGrip.IsVisible = MoveGrip.IsVisible = writable;
        RenderAppearance(appearance);
        if (!writable) return;

        CustomizeCard.Flyout = CreateAppearanceFlyout();
        ResizeGrip.PointerPressed += StartResize;
        ResizeGrip.PointerMoved += Resize;
        ResizeGrip.PointerReleased += FinishResize;
        ResizeGrip.PointerCaptureLost += CancelResize;
        MoveGrip.PointerPressed += StartMove;
        MoveGrip.PointerMoved += MoveCard;
        MoveGrip.PointerReleased += FinishMove;
        MoveGrip.PointerCaptureLost += CancelMove;
        MoveGrip.KeyDown += MoveWithKeyboard;
    }

    internal event Action<Guid>? OpenRequested;
    internal event Action<Guid>? DeleteRequested;
    internal event Action<Guid, string>? CopyRequested;
    internal event Action<Uri>? WebLinkRequested;

    /// <summary>
    /// Mirrors the position most recently rendered, including provisional drag positions, so the
    /// parent board can lay the card out where it is being dragged.
    /// </summary>
    internal FavoriteCardPosition BoardPosition { get; private set; }

    private void OpenCardClicked(object? sender, RoutedEventArgs e) => OpenRequested?.Invoke(entryId);

    /// <summary>
    /// Values that are empty or whitespace only count as unfilled.
    /// </summary>
    private IEnumerable<(EntryField Field, string Value)> FilledFields =>
        fields.Where(item => !string.IsNullOrWhiteSpace(item.Value));

    /// <summary>
    /// Builds the menu from values filled at construction time; edit and delete stay visible but
    /// disabled on read-only cards.
    /// </summary>
    private ContextMenu CreateCardMenu(bool writable)
    {
        var values = FilledFields.ToArray();
        var menu = new ContextMenu();
        var edit = new MenuItem { Header = "Bearbeiten", IsEnabled = writable };
        edit.Click += (_, _) => OpenRequested?.Invoke(entryId);
        menu.Items.Add(edit);
        var delete = new MenuItem { Header = "Löschen…", IsEnabled = writable };
        delete.Click += (_, _) => DeleteRequested?.Invoke(entryId);
        menu.Items.Add(delete);

        // Links come from non-secret fields and the notes; URL-kind fields, or a field with id
        // "url", also accept bare host names, and duplicates are collapsed by absolute URI.
        var links = values
            .Where(item => !item.Field.IsSecret)
            .SelectMany(item => WebLinks.Find(
                item.Value,
                item.Field.Kind == EntryFieldKind.Url || item.Field.Id == "url"))
            .Concat(WebLinks.Find(notes))
            .DistinctBy(address => address.AbsoluteUri)
            .ToArray();
        // A single link gets a direct item; several go into a submenu.
        if (links.Length == 1)
            menu.Items.Add(WebLinkActions.MenuItem(links[0], address => WebLinkRequested?.Invoke(address), "Weblink öffnen"));
        else if (links.Length > 1)
            menu.Items.Add(new MenuItem
            {
                Header = "Weblinks öffnen",
                ItemsSource = links.Select(address => WebLinkActions.MenuItem(address, address => WebLinkRequested?.Invoke(address))).ToArray(),
            });

        var copySelection = new MenuItem { Header = "Auswahl kopieren" };
        // CanCopy is checked on each opening because the selection changes after the menu is
        // built.
        menu.Opening += (_, _) => copySelection.IsEnabled = CardPreview.CanCopy;
        copySelection.Click += (_, _) => RequestCopy(CardPreview.SelectedText);
        menu.Items.Add(copySelection);

        // Reordering only makes sense with at least two filled fields.
        if (writable && values.Length > 1)
        {
            var moveToTopMenu = new MenuItem { Header = "Feld nach oben" };
            foreach (var (field, _) in values)
            {
                var item = new MenuItem { Header = field.Label };
                item.Click += async (_, _) =>
                {
                    // A default ImmutableArray cannot be indexed or enumerated, so it is treated
                    // as an empty order.
                    var order = appearance.FieldOrder.IsDefault
                        ? ImmutableArray<string>.Empty
                        : appearance.FieldOrder;
                    // The field is already first, so there is nothing to save.
                    if (!order.IsEmpty && order[0] == field.Id) return;
                    // Template ids are collected so stale ids no longer in the template are
                    // dropped from the saved order.
                    var known = fields.Select(item => item.Field.Id).ToHashSet(StringComparer.Ordinal);

                    // Puts the clicked id first and keeps the rest of the stored order. Example:
                    // stored [b, c], click a → [a, b, c]; stored [x, a] with x unknown, click b →
                    // [b, a].
                    await CommitAppearanceAsync(appearance with
                    {
                        FieldOrder = ImmutableCollectionsMarshal.AsImmutableArray(
                            new List<string> { field.Id }
                                .Concat(order.Where(id => id != field.Id && known.Contains(id)))
                                .ToArray()),
                    });
                };
                moveToTopMenu.Items.Add(item);
            }

            moveToTopMenu.Items.Add(new Separator());
            // A default FieldOrder makes UpdatePreview fall back to the plain template order.
            var reset = new MenuItem { Header = "Vorlagenreihenfolge verwenden" };
            reset.Click += async (_, _) => await CommitAppearanceAsync(appearance with
            {
                FieldOrder = default,
            });
            moveToTopMenu.Items.Add(reset);
            menu.Items.Add(moveToTopMenu);
        }

        // Each secret field gets its own copy item; the value is captured when the menu is built.
        var protectedFields = values.Where(item => item.Field.IsSecret).ToArray();
        if (protectedFields.Length != 0)
        {
            menu.Items.Add(new Separator());
            foreach (var (field, value) in protectedFields)
            {
                var copy = new MenuItem { Header = $"{field.Label} kopieren" };
                copy.Click += (_, _) => RequestCopy(value);
                menu.Items.Add(copy);
            }
        }

        return menu;
    }

    /// <summary>
    /// Empty or null values, such as an empty selection, raise no event.
    /// </summary>
    private void RequestCopy(string value)
    {
        if (!string.IsNullOrEmpty(value)) CopyRequested?.Invoke(entryId, value);
    }

    /// <summary>
    /// Rebuilds the preview text and its link map from scratch. OrderBy is stable, so ids listed in
    /// FieldOrder come first in that order and all others follow in template order: template [user,
    /// pass, url] with order [url] gives url, user, pass.
    /// </summary>
    private void UpdatePreview()
    {
        previewLinks.Clear();
        var order = appearance.FieldOrder;
        var ordered = FilledFields.OrderBy(item =>
        {
            var position = order.IsDefault ? -1 : order.IndexOf(item.Field.Id);
            return position < 0 ? int.MaxValue : position;
        });

        var content = new InlineCollection();
        foreach (var (field, value) in ordered)
        {
            // Line breaks go between entries, never before the first.
            if (content.Count > 0) content.Add(new LineBreak());
            content.Add(new Run($"{field.Label}: "));
            if (!field.IsSecret)
            {
                AddPreviewLinks(content, value, field.Kind == EntryFieldKind.Url || field.Id == "url");
                continue;
            }

            // Secrets are masked with a fixed run of dots whatever their length; the eye toggle
            // swaps the run text between mask and value.
            var preview = new Run("••••••••");
            content.Add(preview);
            var eye = new ToggleButton { Classes = { "favorite-card-eye" } };
            PasswordEye.Connect(eye, field.Label, shown =>
            {
                // The selection is reset to empty before the run text changes length.
                CardPreview.SelectionStart = CardPreview.SelectionEnd = 0;
                preview.Text = shown ? value : "••••••••";
            });
            eye.Width = 23;
            eye.Height = eye.MinHeight = 20;
            eye.RenderTransform = new TranslateTransform(0, 4);
            if (eye.Content is PathIcon revealIcon) revealIcon.Width = revealIcon.Height = 13;
            // The toggle sits inside the text flow, centred on the baseline.
            content.Add(new InlineUIContainer(eye) { BaselineAlignment = BaselineAlignment.Center });
        }

        // Notes come last and get link detection without bare host names.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            if (content.Count > 0) content.Add(new LineBreak());
            content.Add(new Run("Notiz: "));
            AddPreviewLinks(content, notes);
        }

        CardPreview.Inlines = content;
    }

    /// <summary>
    /// Builds the colour and text size pickers. Each button hides the flyout before committing, and
    /// every Opening handler refreshes the highlight and accessible name, because the appearance
    /// may have changed since the flyout was built.
    /// </summary>
    private Flyout CreateAppearanceFlyout()
    {
        var palette = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        var size = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var flyout = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 8,
                MaxWidth = 244,
                Children =
                {
                    new TextBlock { Text = "Kartenfarbe", Classes = { "label" } }, palette,
                    new TextBlock { Text = "Schriftgröße", Classes = { "label" } }, size,
                    new TextBlock
                    {
                        Text = "Die Kartengröße änderst du an der unteren rechten Ecke.",
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12,
                    },
                },
            },
        };

        foreach (var color in Palette)
        {
            var label = new TextBlock { Text = color.Label, VerticalAlignment = VerticalAlignment.Center };
            var swatch = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(4),
                Background = color.Paper,
                BorderBrush = color.Border,
                BorderThickness = new Thickness(1),
            };
            var option = new Button
            {
                Padding = new Thickness(7, 4),
                MinHeight = 28,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Children = { swatch, label },
                },
            };
            option.Click += async (_, _) =>
            {
                flyout.Hide();
                await CommitAppearanceAsync(appearance with { Color = color.Color });
            };
            flyout.Opening += (_, _) =>
            {
                var selected = appearance.Color == color.Color;
                option.Classes.Set("primary", selected);
                AutomationProperties.SetName(option, selected ? $"{color.Label}, ausgewählt" : color.Label);
            };
            palette.Children.Add(option);
        }

        // Button label paired with the text size it selects.
        foreach (var (label, value) in new[]
        {
            ("Klein", FavoriteCardTextSize.Small),
            ("Mittel", FavoriteCardTextSize.Medium),
            ("Groß", FavoriteCardTextSize.Large),
        })
        {
            var option = new Button { Content = label, Padding = new Thickness(8, 4), MinHeight = 28 };
            option.Click += async (_, _) =>
            {
                flyout.Hide();
                await CommitAppearanceAsync(appearance with
                {
                    TextSize = value,
                });
            };
            flyout.Opening += (_, _) =>
            {
                var selected = appearance.TextSize == value;
                option.Classes.Set("primary", selected);
                AutomationProperties.SetName(option, selected ? $"Schrift {label}, ausgewählt" : $"Schrift {label}");
            };
            size.Children.Add(option);
        }

        return flyout;
    }

    /// <summary>
    /// Refuses while saving, during another drag, for anything but a left press, or without a top
    /// level. Positions are taken relative to the top level because the grip itself moves as the
    /// card resizes.
    /// </summary>
    private void StartResize(object? sender, PointerPressedEventArgs e)
    {
        if (saving || resizeDrag is not null || moveDrag is not null ||
            !e.GetCurrentPoint(ResizeGrip).Properties.IsLeftButtonPressed ||
            TopLevel.GetTopLevel(this) is not { } root) return;
        resizeDrag = new ResizeDrag(e.Pointer, root, e.GetPosition(root));
        e.Pointer.Capture(ResizeGrip);
        e.Handled = true;
    }

    private void Resize(object? sender, PointerEventArgs e)
    {
        if (resizeDrag is not { } resize || e.Pointer != resize.Pointer) return;
        // Only renders; the committed appearance is left unchanged until release.
        RenderAppearance(ResizeAppearance(resize, e.GetPosition(resize.Root)));
        e.Handled = true;
    }

    private async void FinishResize(object? sender, PointerReleasedEventArgs e)
    {
        if (resizeDrag is not { } resize || e.Pointer != resize.Pointer) return;
        var style = ResizeAppearance(resize, e.GetPosition(resize.Root));
        // The drag is cleared before capture is released, so if releasing raises capture-lost,
        // CancelResize finds no drag and does not re-render the old size.
        resizeDrag = null;
        e.Pointer.Capture(null);
        e.Handled = true;
        await CommitAppearanceAsync(style);
    }

    private void CancelResize(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture lost any other way discards the provisional size and shows the committed one
        // again.
        if (resizeDrag?.Pointer != e.Pointer) return;
        resizeDrag = null;
        RenderAppearance(appearance);
    }

    /// <summary>
    /// Adds the rounded pointer delta to the committed size and clamps each axis. Example: width
    /// 240 and a drag of 37.6 pixels to the right give 278, if that lies within the bounds.
    /// </summary>
    private FavoriteCardAppearance ResizeAppearance(ResizeDrag resize, Point position)
    {
        var delta = position - resize.Start;
        var width = Math.Clamp(appearance.Width + (int)Math.Round(delta.X), FavoriteCardAppearance.MinWidth, FavoriteCardAppearance.MaxWidth);
        var height = Math.Clamp(appearance.Height + (int)Math.Round(delta.Y), FavoriteCardAppearance.MinHeight, FavoriteCardAppearance.MaxHeight);
        return appearance with { Width = width, Height = height };
    }

    private void StartMove(object? sender, PointerPressedEventArgs e)
    {
        // Moving also needs a FavoriteBoardPanel parent whose BeginMove agrees; the card's current
        // top-left corner is kept as the origin.
        if (saving || resizeDrag is not null || moveDrag is not null ||
            !e.GetCurrentPoint(MoveGrip).Properties.IsLeftButtonPressed ||
            Parent is not FavoriteBoardPanel board ||
            !board.BeginMove(this)) return;
        moveDrag = new MoveDrag(e.Pointer, board, e.GetPosition(board), Bounds.Position);
        e.Pointer.Capture(MoveGrip);
        e.Handled = true;
    }

    private void MoveCard(object? sender, PointerEventArgs e)
    {
        if (moveDrag is not { } movement || e.Pointer != movement.Pointer) return;
        RenderAppearance(MoveAppearance(movement, e.GetPosition(movement.Board)));
        e.Handled = true;
    }

    private async void FinishMove(object? sender, PointerReleasedEventArgs e)
    {
        if (moveDrag is not { } movement || e.Pointer != movement.Pointer) return;
        var style = MoveAppearance(movement, e.GetPosition(movement.Board));
        // Cleared before capture is released, for the same reason as in FinishResize.
        moveDrag = null;
        e.Pointer.Capture(null);
        e.Handled = true;
        try
        {
            await CommitAppearanceAsync(style);
        }
        finally
        {
            // EndMove runs even when the save throws, so the board is always released.
            movement.Board.EndMove(this);
        }
    }

    private void CancelMove(object? sender, PointerCaptureLostEventArgs e)
    {
        // Restores the committed position and releases the board.
        if (moveDrag is not { } movement || e.Pointer != movement.Pointer) return;
        moveDrag = null;
        RenderAppearance(appearance);
        movement.Board.EndMove(this);
    }

    /// <summary>
    /// Each arrow key moves by 16 pixels from the current bounds and commits at once; other keys
    /// are left unhandled so they keep routing.
    /// </summary>
    private async void MoveWithKeyboard(object? sender, KeyEventArgs e)
    {
        if (saving || resizeDrag is not null || moveDrag is not null) return;
        var delta = e.Key switch
        {
            Key.Left => new Vector(-16, 0),
            Key.Right => new Vector(16, 0),
            Key.Up => new Vector(0, -16),
            Key.Down => new Vector(0, 16),
            _ => default,
        };
        if (delta == default) return;
        e.Handled = true;
        await CommitAppearanceAsync(MoveAppearance(Bounds.Position, delta));
    }

    /// <summary>
    /// Movements under 3 pixels on both axes count as a click and return the committed appearance,
    /// so nothing is saved.
    /// </summary>
    private FavoriteCardAppearance MoveAppearance(MoveDrag movement, Point position)
    {
        var delta = position - movement.Start;
        return Math.Abs(delta.X) >= 3 || Math.Abs(delta.Y) >= 3
            ? MoveAppearance(movement.Origin, delta)
            : appearance;
    }

    /// <summary>
    /// Clamps to 0 through MaxCoordinate and keeps the stored layer, or 0 without a position.
    /// Example: origin (100, 40) and Left gives (84, 40); at x 0 Left clamps back to the origin and
    /// returns the current appearance, so nothing is saved.
    /// </summary>
    private FavoriteCardAppearance MoveAppearance(Point origin, Vector delta)
    {
        var x = (int)Math.Clamp(Math.Round(origin.X + delta.X), 0, FavoriteCardPosition.MaxCoordinate);
        var y = (int)Math.Clamp(Math.Round(origin.Y + delta.Y), 0, FavoriteCardPosition.MaxCoordinate);
        return x == origin.X && y == origin.Y
            ? appearance
            : appearance with { Position = new FavoriteCardPosition(x, y, appearance.Position?.Layer ?? 0) };
    }

    /// <summary>
    /// A commit arriving while another is saving is dropped. An unchanged appearance is only
    /// re-rendered to discard any provisional look.
    /// </summary>
    private async Task CommitAppearanceAsync(FavoriteCardAppearance updated)
    {
        if (saving || saveAppearance is null) return;
        if (updated == appearance)
        {
            RenderAppearance(appearance);
            return;
        }

        saving = true;
        // The proposed look is shown at once while the save runs.
        RenderAppearance(updated);
        try
        {
            // The stored value may differ from the proposal and is adopted as returned; the
            // preview is rebuilt only when the field order changed.
            if (await saveAppearance(entryId, updated) is { } saved)
            {
                var previousOrder = appearance.FieldOrder;
                appearance = saved;
                if (previousOrder != saved.FieldOrder) UpdatePreview();
            }
        }
        finally
        {
            saving = false;
            // Re-rendering the committed appearance rolls back the optimistic look when the save
            // returned null or threw.
            RenderAppearance(appearance);
        }
    }

    /// <summary>
    /// Applies a look to the controls without storing it, invalidating the parent board's measure
    /// only when the position changed. Text sizes: small 13/11.5, large 18/16, anything else 15/13.
    /// </summary>
    private void RenderAppearance(FavoriteCardAppearance style)
    {
        if (BoardPosition != style.Position)
        {
            BoardPosition = style.Position;
            (Parent as FavoriteBoardPanel)?.InvalidateMeasure();
        }
        var option = Palette.First(option => option.Color == style.Color);
        Width = style.Width;
        Height = style.Height;
        Paper.Background = option.Paper;
        Paper.BorderBrush = option.Border;
        var emphasis = style.TextSize switch
        {
            FavoriteCardTextSize.Small => (Title: 13, Preview: 11.5),
            FavoriteCardTextSize.Large => (Title: 18, Preview: 16d),
            _ => (Title: 15, Preview: 13d),
        };
        var title = emphasis.Title;
        var preview = emphasis.Preview;
        CardTitle.FontSize = title;
        CardPreview.FontSize = preview;
    }

    /// <summary>
    /// Splits the value into plain and link runs using each match's start and length, with the
    /// offset tracking the end of the last match. Example: length 20 with one match at 4 of length
    /// 7 gives plain 0–4, link 4–11 and plain 11–20.
    /// </summary>
    private void AddPreviewLinks(InlineCollection content, string value, bool allowBareHost = false)
    {
        var offset = 0;
        foreach (var match in WebLinks.FindMatches(value, allowBareHost))
        {
            if (match.Start > offset) content.Add(new Run(value[offset..match.Start]));
            offset = match.Start + match.Length;
            var run = new Run(value[match.Start..offset])
            {
                Foreground = PreviewLinkBrush,
                TextDecorations = TextDecorations.Underline,
            };
            previewLinks.Add(run, match.Address);
            content.Add(run);
        }

        if (offset < value.Length) content.Add(new Run(value[offset..]));
    }

    /// <summary>
    /// The handlers use handledEventsToo because the text control may mark pointer events handled
    /// for selection. A link opens only when a single left press and its release hit the same link,
    /// with the same pointer, less than 4 pixels apart and no text selected.
    /// </summary>
    private void ConnectPreviewLinks()
    {
        var textCursor = CardPreview.Cursor;
        (IPointer Pointer, Point Point, Uri Address)? pressed = null;
        CardPreview.PointerMoved += (_, e) => CardPreview.Cursor = PreviewLinkAt(e.GetPosition(CardPreview)) is null ? textCursor : PreviewLinkCursor;
        CardPreview.AddHandler(PointerPressedEvent, (_, e) =>
        {
            var point = e.GetPosition(CardPreview);
            pressed = e.ClickCount == 1 && e.GetCurrentPoint(CardPreview).Properties.IsLeftButtonPressed && PreviewLinkAt(point) is { } address
                ? (e.Pointer, point, address)
                : null;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        CardPreview.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            var point = e.GetPosition(CardPreview);
            var activation = pressed;
            pressed = null;
            if (activation is not { } link || e.Pointer != link.Pointer ||
                e.InitialPressMouseButton != MouseButton.Left ||
                Math.Abs(point.X - link.Point.X) >= 4 || Math.Abs(point.Y - link.Point.Y) >= 4 ||
                CardPreview.SelectionStart != CardPreview.SelectionEnd ||
                PreviewLinkAt(point) != link.Address) return;
            WebLinkRequested?.Invoke(link.Address);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Maps a point to a character index, then walks the inlines, counting each Run by its text
    /// length and every other inline, such as a line break or the eye toggle, as one character.
    /// Example: "User: " (6) then a link of 3 characters; index 7 becomes 1 inside the link run.
    /// </summary>
    private Uri? PreviewLinkAt(Point point)
    {
        if (previewLinks.Count == 0) return null;
        var hit = CardPreview.TextLayout.HitTestPoint(ref point);
        if (!hit.IsInside) return null;
        var index = hit.CharacterHit.FirstCharacterIndex;
        foreach (var inline in CardPreview.Inlines!)
        {
            var length = inline is Run textRun ? textRun.Text?.Length ?? 0 : 1;
            if (index < length) return inline is Run run && previewLinks.GetValueOrDefault(run) is { } address ? address : null;
            index -= length;
        }
        return null;
    }

    /// <summary>
    /// Records the captured pointer, the top level used as reference and the press position within
    /// it.
    /// </summary>
    private sealed record ResizeDrag(IPointer Pointer, Visual Root, Point Start);
    /// <summary>
    /// Records the captured pointer, the board, the press position on it and the card's position
    /// when the drag began.
    /// </summary>
    private sealed record MoveDrag(IPointer Pointer, FavoriteBoardPanel Board, Point Start, Point Origin);
}
