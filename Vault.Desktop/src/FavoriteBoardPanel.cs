/*
 * Lays out favorite cards on a board: a card with a stored board position keeps it, and the other
 * cards flow left to right in rows no wider than the layout width, stepping around the placed
 * cards. MeasureOverride computes every rectangle into layout, and ArrangeOverride only applies
 * them. BeginMove and EndMove bracket a drag. Between them, the other cards are pinned to the
 * layout snapshot taken at BeginMove, and the dragged card draws on top.
 */
using Avalonia;
using Avalonia.Controls;

namespace Vault.Desktop;

public sealed class FavoriteBoardPanel : Panel
{
    const double Gap = 13, Edge = 6;
    /// <summary>
    /// layout holds the rectangles from the last measure pass. stationaryLayout is the snapshot
    /// taken by BeginMove and is null while no card moves.
    /// </summary>
    Dictionary<FavoriteCard, Rect> layout = new(), stationaryLayout;
    double layoutWidth = 580;
    FavoriteCard movingCard;

    /// <summary>
    /// A change under half a pixel is ignored, so small resizes do not start a new measure pass.
    /// </summary>
    internal double LayoutWidth { set { if (!(Math.Abs(layoutWidth - value) < .5)) { layoutWidth = value; InvalidateMeasure(); } } }

    internal void ClearCards()
    {
        movingCard = null;
        stationaryLayout = null;
        layout.Clear();
        Children.Clear();
    }

    /// <summary>
    /// Only one card moves at a time: a second BeginMove returns false until EndMove is called for
    /// the first card.
    /// </summary>
    internal bool BeginMove(FavoriteCard card)
    {
        if (movingCard is not null) return false;
        movingCard = card;
        // Later InvalidateMeasure calls must not chase the pointer's own coordinates.
        stationaryLayout = layout;
        card.ZIndex = int.MaxValue;
        return true;
    }

    internal void EndMove(FavoriteCard card)
    {
        if (movingCard != card) return;
        movingCard = null;
        stationaryLayout = null;
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var cards = Children.OfType<FavoriteCard>().ToArray();
        var next = new Dictionary<FavoriteCard, Rect>(cards.Length);
        foreach (var card in cards)
        {
            card.Measure(Size.Infinity);
            // A card keeps its snapshot position unless it is the dragged card and has a board
            // position; the dragged card then follows its BoardPosition.
            if ((card != movingCard || card.BoardPosition is null) &&
                stationaryLayout?.TryGetValue(card, out var fixedRect) == true)
                next.Add(card, new Rect(fixedRect.Position, card.DesiredSize));
            else if (card.BoardPosition is { } position)
                next.Add(card, new Rect(new Point(position.X, position.Y), card.DesiredSize));
        }
        var reserved = next.Values.ToArray();
        var cursor = new Point();
        var rowHeight = 0.0;
        foreach (var card in cards)
        {
            if (next.ContainsKey(card)) continue;
            var size = card.DesiredSize;
            while (true)
            {
                if (cursor.X != 0 && cursor.X + size.Width > layoutWidth)
                { cursor = new Point(0, cursor.Y + rowHeight + Gap); rowHeight = 0; }
                var candidate = new Rect(cursor, size);
                // Rectangles closer than Gap count as overlapping. Only pinned cards are
                // obstacles; the flowed cards avoid each other because the cursor keeps advancing.
                var overlapping = Array.FindIndex(reserved, obstacle =>
                    candidate.Left < obstacle.Right + Gap && candidate.Right > obstacle.Left - Gap &&
                    candidate.Top < obstacle.Bottom + Gap && candidate.Bottom > obstacle.Top - Gap);
                if (overlapping < 0)
                {
                    next.Add(card, candidate);
                    cursor = new Point(cursor.X + size.Width + Gap, cursor.Y);
                    rowHeight = Math.Max(rowHeight, size.Height);
                    break;
                }
                var obstacle = reserved[overlapping];
                cursor = new Point(obstacle.Right + Gap, cursor.Y);
                if (cursor.X + size.Width > layoutWidth)
                {
                    // For example, with a width of 580, a 300-wide card blocked by an obstacle
                    // that ends at 300 tries x 313. That would reach 613, so in an empty row the
                    // card drops below the obstacle.
                    cursor = new Point(0, rowHeight > 0 ? cursor.Y + rowHeight + Gap : obstacle.Bottom + Gap);
                    rowHeight = 0;
                }
            }
        }
        layout = next;
        var order = 0;
        foreach (var card in cards.OrderBy(card => card.BoardPosition?.Layer ?? 0))
            // The moving card is not stationary during its own layout pass; the
            // max -> cards -> max change-guard converges instead of alternating.
            card.ZIndex = ReferenceEquals(card, movingCard) ? int.MaxValue : order++;
        // During a move the snapshot rectangles still count toward the size, so the board does not
        // shrink while a card is dragged.
        var obstacles = stationaryLayout is null ? next.Values.AsEnumerable()
            : next.Values.Concat(stationaryLayout.Values);
        var width = next.Count == 0 ? 0 : obstacles.Max(rect => rect.Right) + Edge;
        var height = next.Count == 0 ? 0 : obstacles.Max(rect => rect.Bottom) + Edge;
        return new Size(Math.Max(layoutWidth, width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var (card, rect) in layout) card.Arrange(rect);
        return finalSize;
    }
}
