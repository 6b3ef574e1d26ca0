/*
 * Holds a vault snapshot as an immutable record: categories, entries, custom templates, an
 * optional trash-and-history archive, and image and file attachments keyed by Guid. Every change
 * returns a new copy made with a `with` expression. RetainedEntries joins active, deleted and
 * history entries, so pruning, file validation and the field checks also cover recovery copies.
 * Validate checks ids, references, limits and total attachment size, and throws
 * InvalidDataException at the first failure. WithCustomTemplates swaps the templates and fits
 * every entry to them, or throws when that would lose a stored value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vault.Core;

public sealed record VaultData(ImmutableArray<Category> Categories, ImmutableArray<Entry> Entries)
{
    /// <summary>
    /// Uses empty arrays rather than default ones, so it passes the IsDefault check in Validate.
    /// </summary>
    public static VaultData Empty { get; } = new(ImmutableArray<Category>.Empty, ImmutableArray<Entry>.Empty);

    /// <summary>Nutzereigene Formularvorlagen.</summary>
    public ImmutableArray<EntryTemplate> CustomTemplates { get; init; } = ImmutableArray<EntryTemplate>.Empty;

    /// <summary>Papierkorb und Verlauf.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VaultRecovery? Recovery { get; init; }

    /// <summary>
    /// Kept null rather than empty when nothing is referenced: PruneFiles returns null for an empty
    /// result, and ValidateFiles rejects a non-null empty dictionary.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableDictionary<Guid, VaultImage>? Images { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableDictionary<Guid, VaultFile>? Attachments { get; init; }

    /// <summary>Kennung der ursprünglichen Sicherung als Hexadezimaltext in Großbuchstaben.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalBackupIdentity { get; init; }

    /// <summary>
    /// Gives a non-null view, so callers can read Deleted and History without checking Recovery
    /// first.
    /// </summary>
    internal VaultRecovery Archive => Recovery ?? VaultRecovery.Empty;

    /// <summary>
    /// The same id can appear more than once here, because history items are copies of active or
    /// deleted entries.
    /// </summary>
    internal IEnumerable<Entry> RetainedEntries => Entries.Concat(Archive.Deleted.Select(static item => item.Entry))
        .Concat(Archive.History.Select(static item => item.Entry));

    internal bool HasAdditionalFields => RetainedEntries.Any(static entry => !entry.AdditionalFields.IsDefaultOrEmpty);

    internal bool HasRemovedFields => RetainedEntries.Any(static entry => !entry.RemovedFieldIds.IsDefaultOrEmpty);

    internal bool HasTypedTemplateFields => CustomTemplates.Any(static template => template.Fields.Any(static item => item.Kind != EntryFieldKind.Text));

    /// <summary>
    /// Only active entries are checked for a custom favorite appearance; any non-null Recovery
    /// alone turns the extended format on.
    /// </summary>
    internal bool UsesExtendedFormat => Recovery is not null
        || Entries.Any(static entry => entry.FavoriteAppearance is { } appearance
            && (!appearance.FieldOrder.IsDefaultOrEmpty || appearance.TextSize != FavoriteCardTextSize.Medium));

    internal VaultData WithArchive(VaultRecovery? archive)
    {
        // An archive whose lists are both empty becomes null, so the JSON property is left out and
        // UsesExtendedFormat does not turn true for an empty trash.
        return this with { Recovery = archive is { Deleted.IsEmpty: true, History.IsEmpty: true } ? null : archive };
    }

    /// <summary>Entfernt nur Anhänge, die weder aktive Einträge noch Wiederherstellungen referenzieren.</summary>
    internal VaultData PruneAttachments() => Images is not null || Attachments is not null
        ? this with
        {
            Images = PruneFiles(Images, static entry => entry.AttachedImages),
            Attachments = PruneFiles(Attachments, static entry => entry.AttachedFiles),
        }
        : this;

    /// <summary>
    /// For example, Images {A, B} where retained entries reference only A gives {A}; if no entry
    /// references either, the result is null.
    /// </summary>
    private ImmutableDictionary<Guid, T>? PruneFiles<T>(ImmutableDictionary<Guid, T>? files, Func<Entry, ImmutableArray<Guid>> getIds)
    {
        if (files is null) return null;
        var referenced = RetainedEntries.SelectMany(entry => getIds(entry)).ToHashSet();
        var retained = files.RemoveRange(files.Keys.Where(id => !referenced.Contains(id)));
        return retained.IsEmpty ? null : retained;
    }

    /// <summary>Setzt die Kategorie zurück, wenn sie im Tresor nicht existiert.</summary>
    internal Entry WithExistingCategory(Entry entry) => entry.CategoryId is { } id
        && Categories.Any(category => category.Id == id)
        ? entry
        : entry with { CategoryId = null };

    /// <summary>Übernimmt die Vorlagen und passt Einträge auch in Papierkorb und Verlauf an.</summary>
    public VaultData WithCustomTemplates(ImmutableArray<EntryTemplate> templates)
    {
        // Templates are validated before anything else, so invalid input throws before any entry
        // is touched.
        EntryTemplates.ValidateCustom(templates);
        var previousTemplates = CustomTemplates.ToDictionary(template => template.Id, StringComparer.Ordinal);
        var updatedTemplates = templates.ToDictionary(template => template.Id, StringComparer.Ordinal);
        // UpdateEntryFields may throw for any entry, and then the whole call throws and this
        // instance stays unchanged.
        var data = this with
        {
            CustomTemplates = templates,
            Entries = Entries.Select(entry => UpdateEntryFields(entry, previousTemplates, updatedTemplates)).ToArray().ToImmutableArray(),
        };
        // Trash and history entries are updated the same way, so restoring one later matches the
        // new template; WithArchive handles the case where both lists are empty.
        return Recovery is null
            ? data
            : data.WithArchive(new VaultRecovery(
                Archive.Deleted.Select(item => item with { Entry = UpdateEntryFields(item.Entry, previousTemplates, updatedTemplates) }).ToArray().ToImmutableArray(),
                Archive.History.Select(item => item with { Entry = UpdateEntryFields(item.Entry, previousTemplates, updatedTemplates) }).ToArray().ToImmutableArray()));
    }

    /// <summary>Prüft Referenzen, keine exakte historische Ordnung.</summary>
    internal void Validate()
    {
        // Default arrays are rejected before the loops below enumerate them.
        if (Categories.IsDefault || Entries.IsDefault)
            throw new InvalidDataException("Im Tresor fehlen Kategorien oder Einträge.");

        // The identity must be exactly 32 characters from 0-9 and A-F; lowercase hex fails.
        if (OriginalBackupIdentity is not null
            && (OriginalBackupIdentity.Length != 32
                || OriginalBackupIdentity.Any(static character => character is not ((>= '0' and <= '9') or (>= 'A' and <= 'F')))))
            throw new InvalidDataException("Die Sicherungskennung im Tresor ist ungültig.");
        EntryTemplates.ValidateCustom(CustomTemplates);

        // Each category needs a non-empty id, a non-blank name and an id not used by an earlier
        // category.
        var categoryIds = new HashSet<Guid>();
        foreach (var category in Categories)
            if (category is null || category.Id == Guid.Empty || !categoryIds.Add(category.Id) || string.IsNullOrWhiteSpace(category.Name))
                throw new InvalidDataException("Der Tresor enthält eine ungültige Kategorie.");

        // Collects active entry ids. ValidateArchive then adds deleted ids to the same set, so a
        // deleted entry cannot reuse an active id.
        var entryIds = new HashSet<Guid>();
        foreach (var entry in Entries)
            if (!IsValidEntry(entry) || !entryIds.Add(entry.Id) || entry.CategoryId is { } categoryId && !categoryIds.Contains(categoryId))
                throw new InvalidDataException("Der Tresor enthält einen ungültigen Eintrag.");

        if (Recovery is { } archive) ValidateArchive(archive, entryIds);

        // Both kinds of files count toward one shared size limit.
        var attachmentBytes = ValidateFiles(Images, static entry => entry.AttachedImages)
            + ValidateFiles(Attachments, static entry => entry.AttachedFiles);

        if (attachmentBytes > VaultFile.MaxTotalBytes)
            throw new InvalidDataException("Bilder und Anhänge überschreiten die maximale Tresorgröße von 16 MiB.");
    }

    private void ValidateArchive(VaultRecovery archive, HashSet<Guid> entryIds)
    {
        // Checked first so the loops below never enumerate a default array, and the history length
        // is capped.
        if (archive.Deleted.IsDefault || archive.History.IsDefault || archive.History.Length > VaultRecovery.HistoryLimit)
            throw new InvalidDataException("Der Tresor enthält einen ungültigen Papierkorb oder Verlauf.");
        // Add fails when a deleted entry repeats an active id or another deleted id.
        foreach (var item in archive.Deleted)
            if (item is null || item.At == default || !IsValidEntry(item.Entry) || !entryIds.Add(item.Entry.Id))
                throw new InvalidDataException("Der Papierkorb enthält einen ungültigen Eintrag.");
        // Each history item must belong to an active or deleted entry. The null check runs in the
        // first Any, so GroupBy never sees a null item.
        if (archive.History.Any(item => item is null || item.At == default || !IsValidEntry(item.Entry) || !entryIds.Contains(item.Entry.Id))
            || archive.History.GroupBy(static item => item.Entry.Id).Any(static group => group.Count() > VaultRecovery.PerEntryLimit))
            throw new InvalidDataException("Der Tresor enthält einen ungültigen Eintragsverlauf.");
    }

    private long ValidateFiles<T>(ImmutableDictionary<Guid, T>? files, Func<Entry, ImmutableArray<Guid>> getIds) where T : VaultFile
    {
        // An entry may not list the same file twice, but the same id across several entries, such
        // as an active entry and its history copy, is merged here.
        var referenced = new HashSet<Guid>();
        foreach (var entry in RetainedEntries)
        {
            var ids = getIds(entry);
            if (ids.Distinct().Count() != ids.Length) throw new InvalidDataException("Ein Eintrag verweist mehrfach auf dieselbe Datei.");
            referenced.UnionWith(ids);
        }

        // No references and no dictionary is valid and adds nothing to the total.
        if (referenced.Count == 0 && files is null) return 0;

        // Keys must match the referenced ids exactly. For example, references {A} against files
        // {A, B} throws, and so do references {A, C} against files {A}.
        if (files is null || files.IsEmpty || !referenced.SetEquals(files.Keys)
            || files.Any(pair => pair.Key == Guid.Empty || pair.Value is null || !pair.Value.IsValid()))
            throw new InvalidDataException("Der Tresor enthält ungültige Dateianhänge.");
        // Sums as long so large attachments cannot overflow int.
        return files.Values.Sum(static file => (long)file.Bytes.Length);
    }

    /// <summary>
    /// A removed-field id must be valid, must not also have a stored value and must appear only
    /// once.
    /// </summary>
    private bool IsValidEntry(Entry? entry) => entry is not null && entry.Id != Guid.Empty
        && !string.IsNullOrWhiteSpace(entry.Title) && entry.Notes is not null
        && EntryTemplates.IsValidId(entry.TemplateId) && entry.Fields is not null && entry.Fields.Count <= EntryTemplates.MaxFields
        && entry.Fields.All(field => EntryTemplates.IsValidId(field.Key) && field.Value is not null)
        && entry.RemovedFields.All(id => EntryTemplates.IsValidId(id) && !entry.Fields.ContainsKey(id))
        && entry.RemovedFields.Distinct(StringComparer.Ordinal).Count() == entry.RemovedFields.Length
        && EntryTemplates.AreAdditionalFieldsValid(entry, CustomTemplates)
        && (entry.FavoriteAppearance is null || entry.FavoriteAppearance.IsValid());

    /// <summary>Verwirft leere Werte von Feldern, die aus der geänderten Vorlage entfernt wurden, und lehnt gefüllte Werte oder gelöschte, noch verwendete Vorlagen ab.</summary>
    private static Entry UpdateEntryFields(Entry entry, Dictionary<string, EntryTemplate> previousTemplates, Dictionary<string, EntryTemplate> updatedTemplates)
    {
        // Entries on templates that were not custom before, such as built-in ones, are returned
        // unchanged.
        if (!previousTemplates.TryGetValue(entry.TemplateId, out var previous)) return entry;
        // Removing a custom template that an entry still uses is refused.
        if (!updatedTemplates.TryGetValue(entry.TemplateId, out var updated))
            throw new InvalidDataException($"Die Vorlage „{previous.Name}“ wird von mindestens einem Eintrag verwendet.");
        // A field counts as removed when its id is in the old template but not in the new one.
        var removedFields = previous.Fields.Where(field => !updated.Fields.Any(candidate => candidate.Id == field.Id)).ToArray();
        foreach (var field in removedFields)
        {
            // Empty stored values are dropped silently; any non-empty value blocks the whole
            // update.
            if (entry.Fields.TryGetValue(field.Id, out var value) && value.Length != 0)
                throw new InvalidDataException($"Im Feld „{field.Label}“ ist noch ein Wert gespeichert.");
        }

        if (removedFields.Length == 0) return entry;
        var removedIds = removedFields.Select(static field => field.Id).ToHashSet(StringComparer.Ordinal);
        // Removed ids are also cleared from the entry's removed-field list. An empty result
        // becomes default, which the entry's IsDefaultOrEmpty checks treat as no removed fields.
        var retainedRemoved = entry.RemovedFields.Where(id => !removedIds.Contains(id)).ToImmutableArray();
        return entry with
        {
            Fields = entry.Fields.RemoveRange(removedIds),
            RemovedFieldIds = retainedRemoved.IsEmpty ? default : retainedRemoved,
        };
    }
}
