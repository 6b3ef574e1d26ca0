using System.Collections.Immutable;

namespace Vault.Core;

/// <summary>Ein Passwortfeld, das in der Passwortprüfung auffällig ist.</summary>
/// <param name="EntryId">Der Eintrag, zu dem das Feld gehört.</param>
/// <param name="Title">Der Titel des Eintrags.</param>
/// <param name="Field">Die Bezeichnung des Feldes.</param>
/// <param name="Weak">Ob das Passwort schwach ist.</param>
/// <param name="Uses">Wie oft dasselbe Passwort benutzt wird, einschließlich dieses Feldes.</param>
internal sealed record PasswordFinding(Guid EntryId, string Title, string Field, bool Weak, int Uses)
{
    public override string ToString()
    {
        // Analyze only creates findings that are weak or have Uses above 1, so the last branch
        // always means reuse; e.g. Weak with Uses 3 reads "schwach, 3-mal verwendet".
        var reason = Weak && Uses > 1 ? $"schwach, {Uses}-mal verwendet" : Weak ? "schwach" : $"{Uses}-mal verwendet";
        return $"{Title} · {Field} ({reason})";
    }
}

/// <summary>Prüft einen geöffneten Vault auf schwache oder mehrfach verwendete Passwörter. Nur lesend — der Vault wird nie verändert.</summary>
internal static class VaultPasswordCheck
{
    /// <summary>Sucht die auffälligen Passwörter. Leere Passwörter gelten nicht als Passwort und verbinden keine Einträge miteinander.</summary>
    internal static PasswordFinding[] Analyze(VaultData data)
    {
        // Fields come from the resolved template; a field the entry lacks reads as empty and is
        // dropped before grouping. Grouping is by exact ordinal value, so passwords differing only
        // in case count as distinct.
        var secrets = data.Entries
            .SelectMany(entry => EntryTemplates.Resolve(entry, data.CustomTemplates).Fields.Where(IsPassword)
                .Select(field => (entry, field, Value: entry.Fields.GetValueOrDefault(field.Id, ""))))
            .Where(item => item.Value.Length > 0)
            .GroupBy(item => item.Value, StringComparer.Ordinal);
        var findings = new List<PasswordFinding>();
        foreach (var group in secrets)
        {
            var uses = group.Count();
            // Strength is estimated once per distinct password, not once per field.
            var weak = MasterPasswords.EstimateStrength(group.Key) == PasswordStrength.Weak;
            if (weak || uses > 1)
            {
                // Every field of a flagged group is reported, so a password used three times
                // yields three findings, each with Uses 3.
                findings.AddRange(group.Select(item => new PasswordFinding(
                    item.entry.Id, item.entry.Title, item.field.Label, weak, uses)));
            }
        }
        // Most reused first; equal counts are ordered by title, ignoring case in the current
        // culture.
        return findings
            .OrderByDescending(item => item.Uses)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>Ob ein geheimes Feld ein Passwort enthält — nach Art, Kennung oder den üblichen Bezeichnungen.</summary>
    internal static bool IsPassword(EntryField field) =>
        field.IsSecret && (field.Kind == EntryFieldKind.Password || field.Id == "password" ||
            field.Label.Contains("passwort", StringComparison.OrdinalIgnoreCase) ||
            field.Label.Contains("password", StringComparison.OrdinalIgnoreCase) ||
            field.Label.Contains("kennwort", StringComparison.OrdinalIgnoreCase));
}
