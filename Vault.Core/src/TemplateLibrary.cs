/*
 * Persists user-defined entry templates and a set of known template identifiers as JSON through a
 * revision-checked file store, and merges them with each vault's own template copies. LoadAsync
 * yields a Snapshot that SaveAsync and ImportAsync take as their baseline. Each write passes that
 * snapshot's revision and returns a new Snapshot, which must be kept for the next write. Generated
 * XML-import templates are recognised by their shape and kept out of the library and out of
 * new-entry choices.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Vault.Core;

/// <summary>
/// Stores global templates in their own transactional file. The live vault copy gives every entry a stable
/// immutable snapshot, while the library's known-identifier set prevents an edited copy from being imported
/// again as if it were a new template.
/// </summary>
internal sealed partial class TemplateLibrary(string directory) {
    /// <summary>
    /// Type initialization fails unless exactly one built-in template has the id "website"; its
    /// field list is the required prefix of every XML-import template.
    /// </summary>
    private static readonly ImmutableArray<EntryField> WebsiteFields = EntryTemplates.BuiltIn.Single(template => template.Id == "website").Fields;
    private readonly string root = directory;
    private readonly FileVaultStore file = new(Path.Combine(directory, "vorlagen.json"));

    internal async Task<Snapshot> LoadAsync() {
        try {
            VaultSnapshot snapshot = await file.ReadAsync().ConfigureAwait(false);
            Contents contents = JsonSerializer.Deserialize<Contents>(snapshot.Bytes, JsonSerializerOptions.Web)
                ?? throw new InvalidDataException("Die Vorlagenbibliothek ist leer oder ungültig.");
            EntryTemplates.ValidateCustom(contents.Templates);
            if (contents.KnownIds is null || contents.KnownIds.Any(id => !EntryTemplates.IsValidId(id))) {
                throw new InvalidDataException("Die Vorlagenbibliothek enthält ungültige Kennungen.");
            }

            // Generated XML-import templates are dropped from the list, but their ids still join
            // the known set, so they are never imported again; every stored template id counts as
            // known even if the file's set lacked it.
            return new(contents.Templates.RemoveAll(IsXmlImportDefinition), contents.KnownIds.Union(contents.Templates.Select(template => template.Id)), snapshot.Revision);
        } catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) {
            // Only a missing file or directory counts as empty, with a null revision; invalid
            // JSON, ids or templates propagate.
            return Snapshot.Empty;
        }
    }

    internal Task<Snapshot> SaveAsync(Snapshot previous, ImmutableArray<EntryTemplate> templates) {
        EntryTemplates.ValidateCustom(templates);
        // The known set only grows, so deleting a template here keeps its id known and ImportAsync
        // will not bring an embedded copy back.
        return WriteAsync(previous, templates, previous.KnownIds.Union(templates.Select(template => template.Id)));
    }

    internal Task<Snapshot> ImportAsync(Snapshot previous, ImmutableArray<EntryTemplate> embedded) {
        var known = previous.KnownIds.ToBuilder();
        var templates = previous.Templates.ToBuilder();
        // Trimmed, case-insensitive names already taken; UniqueName adds each accepted name so
        // later imports in the same batch avoid it too.
        var names = templates.Select(template => template.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (EntryTemplate template in embedded) {
            // Short-circuiting means XML-import templates are neither added nor marked known; an
            // id that is already known, including a deleted one, is skipped.
            if (!IsXmlImportDefinition(template) && known.Add(template.Id)) {
                templates.Add(template with {Name = UniqueName(template.Name.Trim(), names)});
            }
        }

        // Known ids grow only together with an added template, so an unchanged count means nothing
        // changed and no write happens.
        return templates.Count == previous.Templates.Length ? Task.FromResult(previous) : WriteAsync(previous, templates.ToImmutable(), known.ToImmutable());
    }

    private async Task<Snapshot> WriteAsync(Snapshot previous, ImmutableArray<EntryTemplate> templates, ImmutableHashSet<string> known) {
        Directory.CreateDirectory(root);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Contents(templates, known), JsonSerializerOptions.Web);
        // The limit is 16,777,216 bytes, checked before writing, so an oversized library leaves
        // the file untouched.
        if (bytes.Length > 16 * 1024 * 1024) {
            throw new InvalidDataException("Die Vorlagenbibliothek überschreitet die maximale Größe von 16 MiB.");
        }

        try {
            // The previous revision is the write precondition; the returned revision becomes the
            // baseline for the next write.
            string? revision = await file.WriteAsync(bytes, previous.Revision).ConfigureAwait(false);
            return new(templates, known, revision);
        } catch (VaultConflictException exception) {
            // A conflict is surfaced as an IOException telling the user to reopen the template
            // editor.
            throw new IOException("Die Vorlagenbibliothek wurde geändert. Öffne den Vorlageneditor erneut.", exception);
        }
    }

    // A colliding import receives a numeric suffix; the shortened name plus suffix stays within 100 characters.
    private static string UniqueName(string original, HashSet<string> names) {
        string candidate = original;
        for (int n = 2; !names.Add(candidate); n++) {
            string suffix = $" ({n})";
            // Each attempt starts again from the original, e.g. "Bank" taken gives "Bank (2)",
            // then "Bank (3)"; the original is cut so the name plus suffix fits MaxLabelLength.
            candidate = original[..Math.Min(original.Length, EntryTemplates.MaxLabelLength - suffix.Length)].TrimEnd() + suffix;
        }

        return candidate;
    }

    /// <summary>
    /// Matches a template named like "XML-Zusatzfelder 2 (3)" whose fields are the website fields
    /// in order, followed by extra Text fields "zusatz-1", "zusatz-2", … that are secret and not
    /// searchable.
    /// </summary>
    private static bool IsXmlImportDefinition(EntryTemplate template) =>
        template.Fields.Length > WebsiteFields.Length
        && XmlImportName().IsMatch(template.Name.Trim())
        && template.Fields.AsSpan(0, WebsiteFields.Length).SequenceEqual(WebsiteFields.AsSpan())
        && template.Fields.Skip(WebsiteFields.Length).Select((field, index) => field.Id == string.Create(CultureInfo.InvariantCulture, $"zusatz-{index + 1}") && field.IsSecret && !field.IsSearchable && field.Kind == EntryFieldKind.Text).All(matches => matches);

    /// <summary>
    /// Accepts a positive number without leading zero and an optional " (n)" suffix as produced by
    /// UniqueName, ignoring case.
    /// </summary>
    [GeneratedRegex(@"\AXML-Zusatzfelder [1-9][0-9]*(?: \([1-9][0-9]*\))?\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex XmlImportName();

    private sealed record Contents(ImmutableArray<EntryTemplate> Templates, ImmutableHashSet<string> KnownIds);

    internal sealed record Snapshot(ImmutableArray<EntryTemplate> Templates, ImmutableHashSet<string> KnownIds, string? Revision) {
        internal static Snapshot Empty { get; } = new(ImmutableArray<EntryTemplate>.Empty, ImmutableHashSet<string>.Empty, null);

        /// <summary>
        /// A vault copy with a library match that differs in name or fields is replaced, unless the
        /// new name collides with another vault template or retained entries hold values in fields
        /// that would be dropped or turned non-secret.
        /// </summary>
        internal VaultData ApplyTo(VaultData vault) {
            var templates = vault.CustomTemplates.ToBuilder();
            bool changed = false;
            for (int index = 0; index < templates.Count; index++) {
                EntryTemplate previous = templates[index];
                EntryTemplate? template = Templates.FirstOrDefault(candidate => candidate.Id == previous.Id);
                if (template is null || (previous.Name == template.Name && previous.Fields.SequenceEqual(template.Fields))) {
                    continue;
                }

                // Renames follow a global edit. Removing a field or reusing a known secret slot under another
                // assignment cannot align to every historical value, so the pre-existing local snapshot remains.
                bool duplicateName = templates.Any(other => other.Id != template.Id && string.Equals(other.Name.Trim(), template.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                var updatedFields = template.Fields.ToDictionary(field => field.Id, StringComparer.Ordinal);
                // E.g. a locally secret "pin" that the library version keeps but makes non-secret
                // is protected, as is any field the library removed.
                var protectedFields = previous.Fields.Where(field => !updatedFields.TryGetValue(field.Id, out EntryField? updated) || field.IsSecret && !updated.IsSecret).Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
                // Protected fields block only when some retained entry of this template has a
                // non-empty value in one of them.
                bool hasProtectedValues = vault.RetainedEntries.Any(entry => entry.TemplateId == previous.Id && entry.Fields.Any(field => field.Value.Length > 0 && protectedFields.Contains(field.Key)));
                if (!duplicateName && !hasProtectedValues) {
                    templates[index] = template;
                    changed = true;
                }
            }

            // With no replacement, the same vault instance is returned.
            return changed ? vault.WithCustomTemplates(templates.ToImmutable()) : vault;
        }

        // A user-created template suppresses the same-named embedded import for future entry creation regardless
        // of its identifier.
        internal IEnumerable<EntryTemplate> ForNewEntries(VaultData vault) {
            Dictionary<string, EntryTemplate> byId = vault.CustomTemplates.ToDictionary(template => template.Id, StringComparer.Ordinal);
            Dictionary<string, EntryTemplate> byName = vault.CustomTemplates.ToDictionary(template => template.Name.Trim(), StringComparer.OrdinalIgnoreCase);
            foreach (EntryTemplate template in Templates) {
                // XML-import templates are skipped, whether the library copy or the vault copy
                // with the same id has that shape.
                if (IsXmlImportDefinition(template) || (byId.TryGetValue(template.Id, out EntryTemplate? existing) && IsXmlImportDefinition(existing))) {
                    continue;
                }

                // The vault's own copy of a library template takes precedence over the library
                // version.
                if (byId.TryGetValue(template.Id, out existing)) {
                    yield return existing;
                } else if (byName.ContainsKey(template.Name.Trim())) {
                    continue;
                } else {
                    yield return template;
                }
            }

            // Vault templates unknown to the library follow after all library-derived ones.
            foreach (EntryTemplate template in vault.CustomTemplates) {
                if (!KnownIds.Contains(template.Id) && !IsXmlImportDefinition(template)) {
                    yield return template;
                }
            }
        }
    }
}
