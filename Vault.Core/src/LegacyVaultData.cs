/*
 * Converts the older vault JSON, where each entry has fixed user name, password and address
 * properties, into the current VaultData. Each entry becomes a "website" entry whose fields
 * dictionary uses the keys username, password and url. Categories pass through unchanged.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Vault.Core;

internal sealed record LegacyVaultData(ImmutableArray<Category> Categories, ImmutableArray<LegacyVaultData.LegacyEntry> Entries)
{
    public static VaultData Read(ReadOnlySpan<byte> plaintext)
    {
        var legacy = JsonSerializer.Deserialize<LegacyVaultData>(plaintext)
            ?? throw new InvalidDataException("Im Tresor fehlen Einträge.");
        // JSON without an entries array gives a default ImmutableArray, which is rejected here
        // before Select would fail on it.
        if (legacy.Entries.IsDefault)
        {
            throw new InvalidDataException("Im Tresor fehlen Einträge.");
        }
        return new VaultData(legacy.Categories, ImmutableCollectionsMarshal.AsImmutableArray(legacy.Entries.Select(ConvertEntry).ToArray()));
    }

    private static Entry ConvertEntry(LegacyEntry entry)
    {
        // Title and notes are not checked and may carry null into the Entry.
        if (entry is null || entry.UserName is null || entry.Password is null || entry.Address is null)
        {
            throw new InvalidDataException("Der Tresor enthält einen ungültigen Eintrag.");
        }
        var fields = ImmutableDictionary<string, string>.Empty
            .Add("username", entry.UserName)
            .Add("password", entry.Password)
            .Add("url", entry.Address);
        return new Entry(entry.Id, entry.CategoryId, entry.Title, "website", fields, entry.Notes);
    }

    internal sealed record LegacyEntry(
        Guid Id,
        Guid? CategoryId,
        string Title,
        string UserName,
        string Password,
        string Address,
        string Notes);
}
