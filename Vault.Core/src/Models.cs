/*
 * Defines the vault's stored records: named categories and entries holding a title, a template id,
 * built-in field values, notes and optional extras. Each optional extra is left out of JSON while
 * it holds its default, and the internal accessors read an omitted array as empty.
 */
using System.Text.Json.Serialization;
using System.Collections.Immutable;

namespace Vault.Core;

public sealed record Category(Guid Id, string Name)
{
    /// <summary>
    /// The name alone is the display text, for example in a category picker.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>An entry is immutable.</summary>
public sealed record Entry(Guid Id, Guid? CategoryId, string Title, string TemplateId, ImmutableDictionary<string, string> Fields, string Notes)
{
    /// <summary>
    /// False is the default, so only favorites write this property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsFavorite { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FavoriteCardAppearance? FavoriteAppearance { get; init; }

    /// <summary>User-defined fields.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<EntryField> AdditionalFields { get; init; }

    /// <summary>Built-in fields removed by the user.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<string> RemovedFieldIds { get; init; }

    /// <summary>Image records held by this entry.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<Guid> ImageIds { get; init; }

    /// <summary>File records held by this entry.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<Guid> AttachmentIds { get; init; }

    /// <summary>
    /// An array left out of the JSON comes back as a default ImmutableArray, which cannot be
    /// enumerated, so each accessor returns an empty array in its place.
    /// </summary>
    internal ImmutableArray<Guid> AttachedImages => ImageIds.IsDefault ? [] : ImageIds;
    internal ImmutableArray<Guid> AttachedFiles => AttachmentIds.IsDefault ? [] : AttachmentIds;
    internal ImmutableArray<string> RemovedFields => RemovedFieldIds.IsDefault ? [] : RemovedFieldIds;
    public override string ToString() => Title;
}
