/*
 * Describes how a favorite entry is drawn as a card: its color, size, optional position, field
 * order and text size. IsValid checks each of these values against fixed bounds.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Vault.Core;

public sealed record FavoriteCardAppearance(
    FavoriteCardColor Color,
    int Width,
    int Height)
{
    internal const int MinWidth = 160;
    internal const int MaxWidth = 1200;
    internal const int MinHeight = 136;
    internal const int MaxHeight = 1000;

    /// <summary>
    /// Yellow at 210×170, which lies within the width and height limits below.
    /// </summary>
    public static FavoriteCardAppearance Default { get; } =
        new(FavoriteCardColor.Yellow, 210, 170);

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FavoriteCardPosition? Position { get; init; }

    /// <summary>
    /// Stays default when no order is set; it is then left out of JSON and skipped by IsValid.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> FieldOrder { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public FavoriteCardTextSize TextSize { get; init; }

    /// <summary>
    /// FieldOrder entries must be valid field ids, at most MaxFields of them, unique by ordinal
    /// comparison; they are not checked against the entry's fields.
    /// </summary>
    internal bool IsValid() =>
        Enum.IsDefined(Color)
        && Enum.IsDefined(TextSize)
        && Width is >= MinWidth and <= MaxWidth
        && Height is >= MinHeight and <= MaxHeight
        && (Position is null || Position.IsValid())
        && (FieldOrder.IsDefault
            || FieldOrder.Length <= EntryTemplates.MaxFields
            && FieldOrder.All(EntryTemplates.IsValidId)
            && FieldOrder.Distinct(StringComparer.Ordinal).Count() == FieldOrder.Length);
}

public sealed record FavoriteCardPosition(
    int X,
    int Y,
    long Layer = 0)
{
    internal const int MaxCoordinate = 1_000_000;

    /// <summary>
    /// Coordinates run from 0 to 1,000,000, and Layer may be any non-negative value.
    /// </summary>
    internal bool IsValid() =>
        X is >= 0 and <= MaxCoordinate
        && Y is >= 0 and <= MaxCoordinate
        && Layer >= 0;
}
