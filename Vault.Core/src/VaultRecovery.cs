using System.Collections.Immutable;

namespace Vault.Core;

/// <summary>Ein gelöschter oder alter Eintrag mit der Zeit, zu der er gelöscht oder ersetzt wurde.</summary>
/// <param name="Entry">Der Eintrag, wie er war.</param>
/// <param name="At">Die Zeit seines Abschieds oder Ersatzes, nicht die eigene Änderungszeit des Eintrags.</param>
public sealed record ArchivedEntry(Entry Entry, DateTimeOffset At)
{
    /// <summary>
    /// At is shown in local time in the current culture's general format.
    /// </summary>
    public override string ToString() => $"{Entry.Title} · {At.ToLocalTime():G}";
}

/// <summary>Gelöschte Einträge und ältere Fassungen aktiver Einträge.</summary>
/// <param name="Deleted">Gelöschte Einträge.</param>
/// <param name="History">Ältere Fassungen aktiver Einträge, begrenzt auf <see cref="HistoryLimit"/> insgesamt und <see cref="PerEntryLimit"/> je Eintrag.</param>
public sealed record VaultRecovery(ImmutableArray<ArchivedEntry> Deleted, ImmutableArray<ArchivedEntry> History)
{
    /// <summary>Der leere Rückholspeicher.</summary>
    internal static VaultRecovery Empty { get; } = new([], []);

    /// <summary>Höchstzahl der Altfassungen insgesamt.</summary>
    internal const int HistoryLimit = 200;

    /// <summary>Höchstzahl der Altfassungen je Eintrag. Ohne ihn verdrängt ein einzelner häufig gespeicherter Eintrag alle anderen.</summary>
    internal const int PerEntryLimit = 10;

    /// <summary>Nimmt einen Eintrag in die Altfassungen auf.</summary>
    internal VaultRecovery Remember(Entry entry, DateTimeOffset now)
    {
        // Behalten werden die jüngsten zehn je Eintrag — die neue vorn, die ältesten zuerst verdrängt.
        var excess = History.Where(item => item.Entry.Id == entry.Id).Skip(PerEntryLimit - 1).ToHashSet();
        // Assuming History is newest first, excess holds this entry's versions from the tenth on;
        // with 10 stored, the oldest goes and 10 remain. The set compares by record value, so
        // identical copies go together. The total cap of 200 applies after prepending, trimming
        // the oldest of any entry.
        return this with {History = [.. History.Where(item => !excess.Contains(item)).Prepend(new ArchivedEntry(entry, now)).Take(HistoryLimit)]};
    }

    /// <summary>Entfernt einen Eintrag aus dem Rückholspeicher, weil er wiederhergestellt wurde.</summary>
    internal VaultRecovery Forget(ArchivedEntry deleted) =>
        this with {Deleted = Deleted.Remove(deleted), History = [.. History.Where(item => item.Entry.Id != deleted.Entry.Id)]};
}
