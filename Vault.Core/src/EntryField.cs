using System.Text.Json.Serialization;

namespace Vault.Core;

/// <summary>
/// Freie, vom Nutzer benannte Felder. Die Kategorie ist kein fester Stammdaten-Typ:
/// Ein Eintrag darf beliebig viele Felder tragen (Passwort, E-Mail, TAN<em>n</em>, Notiz …).
/// </summary>
public sealed record EntryField(
    string Id,
    string Label,
    bool IsSecret = false,
    bool IsSearchable = false
)
{
    /// <summary>
    /// Interne Sonderbedeutung (TOTP, Karten- / Personalausweisbild …).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public EntryFieldKind Kind { get; init; }
};
