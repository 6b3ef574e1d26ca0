/*
 * Defines the field layouts that vault entries follow: a fixed set of built-in templates plus
 * user-defined ones, which ValidateCustom checks. Resolve merges an entry's template with its
 * additional fields, stored field ids the template lacks, and removed ids to give the effective
 * field list. Matches runs a case-insensitive search over an entry's title, template name and
 * searchable non-secret values. AreAdditionalFieldsValid and IsValidId enforce per-entry limits.
 * Every lookup goes through Find, which consults BuiltIn before the custom list.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace Vault.Core;

public sealed record EntryTemplate(
    string Id,
    string Name,
    ImmutableArray<EntryField> Fields)
{
    /// <summary>
    /// A secret field allows password generation when it is of Password kind, when its id is
    /// "password", or when its template's id starts with CustomIdPrefix. So a secret field of
    /// another kind qualifies in a custom template but not in a built-in one unless its id is
    /// "password".
    /// </summary>
    public bool CanGeneratePassword(EntryField field) =>
        field.IsSecret
        && (field.Kind == EntryFieldKind.Password
            || field.Id == "password"
            || Id.StartsWith(EntryTemplates.CustomIdPrefix, StringComparison.Ordinal));

    public override string ToString() => Name;
}

public static class EntryTemplates
{
    /// <summary>
    /// Ids of user-defined templates must start with this prefix, and ValidateCustom rejects any
    /// that don't, which keeps them apart from the built-in ids.
    /// </summary>
    public const string CustomIdPrefix = "custom-";
    /// <summary>
    /// Caps the fields per custom template, the additional fields per entry and a card's FieldOrder
    /// length; IsValidId also uses it as the maximum id length.
    /// </summary>
    public const int MaxFields = 64;
    public const int MaxLabelLength = 100;

    internal const string WebsiteId = "website";
    internal const string SecureNoteId = "secure-note";
    internal const string UserNameId = "username";
    internal const string PasswordId = "password";
    internal const string UrlId = "url";

    /// <summary>
    /// Built-in templates, searched before custom ones by Find. ValidateCustom rejects a custom
    /// template whose trimmed name equals one of these names ignoring case. The secure-note
    /// template has no fields, so every stored field of its entries, other than additional fields,
    /// surfaces as an unknown field in Resolve.
    /// </summary>
    public static ImmutableArray<EntryTemplate> BuiltIn { get; } =
    [
        new(
            WebsiteId,
            "Webseite",
            [
                new("url", "Webadresse", IsSecret: false, IsSearchable: true),
                new("username", "Benutzername", IsSecret: false, IsSearchable: true),
                new("password", "Passwort", IsSecret: true, IsSearchable: false)
            ]),
        new(
            "bank-account",
            "Bankkonto",
            [
                new("bank", "Bank", IsSecret: false, IsSearchable: true),
                new("account-holder", "Kontoinhaber", IsSecret: false, IsSearchable: false),
                new("iban", "IBAN", IsSecret: false, IsSearchable: false),
                new("bic", "BIC", IsSecret: false, IsSearchable: false),
                new("username", "Online-Banking-Benutzername", IsSecret: false, IsSearchable: true),
                new("password", "Online-Banking-Passwort", IsSecret: true, IsSearchable: false)
            ]),
        new(
            "credit-card",
            "Kreditkarte",
            [
                new("cardholder", "Karteninhaber", IsSecret: false, IsSearchable: false),
                new("number", "Kartennummer", IsSecret: true, IsSearchable: false),
                new("expiry", "Gültig bis (MM/JJ)", IsSecret: false, IsSearchable: false),
                new("security-code", "Prüfnummer (CVC/CVV)", IsSecret: true, IsSearchable: false)
            ]),
        new(
            "email",
            "E-Mail",
            [
                new("email", "E-Mail-Adresse", IsSecret: false, IsSearchable: true),
                new("username", "Benutzername", IsSecret: false, IsSearchable: true),
                new("password", "Passwort", IsSecret: true, IsSearchable: false),
                new("incoming-server", "Posteingangsserver", IsSecret: false, IsSearchable: false),
                new("outgoing-server", "Postausgangsserver", IsSecret: false, IsSearchable: false)
            ]),
        new(
            "wifi",
            "WLAN",
            [
                new("ssid", "Netzwerkname (SSID)", IsSecret: false, IsSearchable: true),
                new("password", "WLAN-Passwort", IsSecret: true, IsSearchable: false)
            ]),
        new(
            "software-license",
            "Softwarelizenz",
            [
                new("publisher", "Hersteller", IsSecret: false, IsSearchable: true),
                new("licensee", "Lizenznehmer", IsSecret: false, IsSearchable: false),
                new("license-key", "Lizenzschlüssel", IsSecret: true, IsSearchable: false)
            ]),
        new(SecureNoteId, "Sichere Notiz", [])
    ];

    /// <summary>
    /// Resolves with the entry's template id, stored field keys, additional fields and removed ids.
    /// </summary>
    public static EntryTemplate Resolve(
        Entry entry,
        ImmutableArray<EntryTemplate> customTemplates = default) =>
        ResolveFields(
            entry.TemplateId,
            entry.Fields.Keys,
            customTemplates,
            entry.AdditionalFields,
            entry.RemovedFields);

    /// <summary>
    /// Variant for callers without an entry: there are no additional fields and nothing is removed,
    /// so every stored id missing from the template is appended.
    /// </summary>
    public static EntryTemplate Resolve(
        string id,
        IEnumerable<string> storedFieldIds,
        ImmutableArray<EntryTemplate> customTemplates = default) =>
        ResolveFields(
            id,
            storedFieldIds,
            customTemplates,
            default,
            ImmutableArray<string>.Empty);

    private static EntryTemplate ResolveFields(
        string id,
        IEnumerable<string> storedFieldIds,
        ImmutableArray<EntryTemplate> customTemplates,
        ImmutableArray<EntryField> additional,
        ImmutableArray<string> removed)
    {
        // An unknown id, including a custom id absent from customTemplates, yields an empty
        // placeholder that keeps the id, so every stored field becomes an unknown field below.
        var template = Find(id, customTemplates)
            ?? new EntryTemplate(id, "Eigene Vorlage", ImmutableArray<EntryField>.Empty);
        var fields = additional.IsDefaultOrEmpty ? template.Fields : template.Fields.AddRange(additional);
        // Stored ids that have no field become secret, non-searchable fields labelled with their
        // id, sorted ordinally for a stable order. For example, the website template with stored
        // keys url, pin and aux appends aux, then pin.
        var unknownFields = storedFieldIds
            .Where(key => !fields.Any(field => field.Id == key))
            .Order(StringComparer.Ordinal)
            .Select(key => new EntryField(key, key, IsSecret: true, IsSearchable: false));
        // Removal runs last, so a removed id disappears whether it came from the template, the
        // additional fields or the stored keys.
        return template with
        {
            Fields = fields.AddRange(unknownFields).RemoveAll(field => removed.Contains(field.Id))
        };
    }

    public static bool Matches(
        Entry entry,
        string search,
        ImmutableArray<EntryTemplate> customTemplates = default)
    {
        // A match in the title ends the search before the template is looked up.
        if (entry.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        // If the template is not found, only the title and the entry's additional fields can
        // match.
        var template = Find(entry.TemplateId, customTemplates);
        return template?.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true
            || template?.Fields.Any(matches) == true
            || (!entry.AdditionalFields.IsDefaultOrEmpty && entry.AdditionalFields.Any(matches));

        // Secret and non-searchable fields are never searched, and a field with no stored value
        // never matches.
        bool matches(EntryField field) =>
            field.IsSearchable
            && !field.IsSecret
            && entry.Fields.TryGetValue(field.Id, out var value)
            && value.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Ids are 1 to MaxFields (64) characters long and use only lowercase ASCII letters, digits and
    /// hyphens; null fails the pattern.
    /// </summary>
    internal static bool IsValidId(string id) =>
        id is { Length: > 0 and <= MaxFields }
        && id.All(character =>
            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    internal static bool AreAdditionalFieldsValid(
        Entry entry,
        ImmutableArray<EntryTemplate> customTemplates)
    {
        // An entry with no additional fields passes without any further checks.
        if (entry.AdditionalFields.IsDefaultOrEmpty)
        {
            return true;
        }

        var template = Find(entry.TemplateId, customTemplates);
        // Seeding the set with the template's ids makes templateIds.Add fail for an additional
        // field that repeats a template field or an earlier additional field.
        var templateIds = template is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : template.Fields.Select(field => field.Id).ToHashSet(StringComparer.Ordinal);
        // Each additional field needs a stored value and must be secret exactly when it is of
        // Password kind. The final check counts distinct ids across template, additional and
        // stored fields, minus removed ones. For example, 3 template ids, 2 additional ids and 1
        // further stored key with none removed gives 6, within MaxFields.
        return entry.AdditionalFields.Length <= MaxFields
            && entry.AdditionalFields.All(field =>
                field is not null
                && IsValidId(field.Id)
                && templateIds.Add(field.Id)
                && IsValidLabel(field.Label)
                && Enum.IsDefined(field.Kind)
                && entry.Fields.ContainsKey(field.Id)
                && field.IsSecret == (field.Kind == EntryFieldKind.Password))
            && templateIds.Union(entry.Fields.Keys, StringComparer.Ordinal)
                .Except(entry.RemovedFields, StringComparer.Ordinal)
                .Count() <= MaxFields;
    }

    /// <summary>
    /// Throws InvalidDataException at the first bad custom template or field, checking them in list
    /// order. Messages from the name and label checks name the offending template or field.
    /// </summary>
    internal static void ValidateCustom(ImmutableArray<EntryTemplate> templates)
    {
        if (templates.IsDefault)
        {
            throw new InvalidDataException("Im Tresor fehlen die Vorlagendefinitionen.");
        }

        // Names start out seeded with the built-in names, so a custom name may not reuse one of
        // them or an earlier custom name. Names are compared trimmed and ignoring case.
        var templateIds = new HashSet<string>(StringComparer.Ordinal);
        var templateNames = BuiltIn
            .Select(template => template.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var template in templates)
        {
            if (template is null
                || !IsValidId(template.Id)
                || !template.Id.StartsWith(CustomIdPrefix, StringComparison.Ordinal)
                || !templateIds.Add(template.Id)
                || template.Fields.IsDefault
                || template.Fields.Length > MaxFields)
            {
                throw new InvalidDataException("Der Tresor enthält eine ungültige eigene Vorlage.");
            }

            if (!IsValidLabel(template.Name))
            {
                throw new InvalidDataException(
                    $"Gib jeder Vorlage einen Namen mit höchstens {MaxLabelLength} Zeichen.");
            }

            if (!templateNames.Add(template.Name.Trim()))
            {
                throw new InvalidDataException(
                    $"Der Vorlagenname „{template.Name}“ ist bereits vergeben.");
            }

            var fieldIds = new HashSet<string>(StringComparer.Ordinal);
            var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in template.Fields)
            {
                // A Password-kind field must be secret, but a secret field of another kind is
                // accepted here, unlike in additional fields.
                if (field is null
                    || !Enum.IsDefined(field.Kind)
                    || field.Kind == EntryFieldKind.Password && !field.IsSecret
                    || !IsValidId(field.Id)
                    || !fieldIds.Add(field.Id))
                {
                    throw new InvalidDataException("Die Vorlage enthält ein ungültiges Feld.");
                }

                if (!IsValidLabel(field.Label))
                {
                    throw new InvalidDataException($"Gib jedem Feld in „{template.Name}“ einen Namen.");
                }

                // Labels need only be unique within one template, compared trimmed and ignoring
                // case.
                if (!labels.Add(field.Label.Trim()))
                {
                    throw new InvalidDataException(
                        $"Das Feld „{field.Label}“ kommt in „{template.Name}“ bereits vor.");
                }
            }
        }
    }

    /// <summary>
    /// Requires some non-whitespace text and at most MaxLabelLength characters, counted before
    /// trimming.
    /// </summary>
    private static bool IsValidLabel(string label) =>
        !string.IsNullOrWhiteSpace(label) && label.Length <= MaxLabelLength;

    /// <summary>
    /// Built-in ids take precedence over custom ones; a default customTemplates array is treated as
    /// empty instead of being enumerated.
    /// </summary>
    private static EntryTemplate? Find(
        string id,
        ImmutableArray<EntryTemplate> customTemplates) =>
        BuiltIn.FirstOrDefault(template => template.Id == id)
        ?? (customTemplates.IsDefaultOrEmpty
            ? null
            : customTemplates.FirstOrDefault(template => template.Id == id));
}
