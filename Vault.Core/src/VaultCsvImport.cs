/*
 * Turns uploaded CSV bytes into website entries for import. Read picks the delimiter, checks the
 * header, the row count and the column counts, and returns a table. Guess matches header names to
 * column indexes, giving -1 where none match. Preview uses those indexes to build a candidate
 * entry per non-empty row and flags rows whose address and username match an existing website
 * entry or an earlier row.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace Vault.Core;

internal sealed record CsvMapping(
    int Title,
    int Url,
    int User,
    int Password,
    int Notes);

internal sealed record CsvCandidate(Entry Entry, bool Duplicate);

internal static class VaultCsvImport
{
    private const int MaxRows = 10_000;
    private const int MaxColumns = 128;
    private static readonly string[] Delimiters = [",", ";", "\t"];

    internal static CsvTable Read(byte[] bytes)
    {
        // Each delimiter parses the header once, and the one giving the most fields wins:
        // "name;url;password" gives 1 field for ",", 3 for ";" and 1 for tab, so ";" is chosen.
        // Ties keep list order, so comma wins when nothing splits.
        string delimiter = Delimiters
            .Select(separator => (separator, count: HeaderCount(bytes, separator)))
            .OrderByDescending(candidate => candidate.count)
            .First().separator;
        using TextFieldParser parser = CreateParser(bytes, delimiter);
        try
        {
            string[] headers = parser.ReadFields() ?? [];
            if (headers.Length is 0 or > MaxColumns) throw new InvalidDataException("Die CSV-Datei braucht eine Kopfzeile mit höchstens 128 Spalten.");
            var rows = new List<string[]>();
            while (!parser.EndOfData)
            {
                // The check runs before each read, so 10,000 data rows pass and a 10,001st row
                // throws.
                if (rows.Count >= MaxRows) throw new InvalidDataException("Importiere höchstens 10.000 Zeilen je CSV-Datei.");
                string[]? row = parser.ReadFields();
                if (row is null || row.Length != headers.Length) throw new InvalidDataException("In der CSV-Datei haben Zeilen unterschiedlich viele Spalten.");
                rows.Add(row);
            }
            if (rows.Count is 0) throw new InvalidDataException("Die CSV-Datei enthält keine Einträge.");
            return new CsvTable(headers, [.. rows]);
        }
        catch (MalformedLineException)
        {
            throw new InvalidDataException("Die CSV-Datei enthält eine fehlerhafte Zeile.");
        }
    }

    internal static CsvMapping Guess(string[] headers) => new(
        Find(headers, "name", "title", "titel", "entry"),
        Find(headers, "url", "website", "webseite", "webadresse", "login_uri"),
        Find(headers, "username", "user", "login", "benutzername", "login_username"),
        Find(headers, "password", "passwort", "kennwort", "login_password"),
        Find(headers, "notes", "note", "notiz", "notizen", "comment", "comments"));

    internal static CsvCandidate[] Preview(CsvTable table, CsvMapping mapping, ImmutableArray<Entry> existing)
    {
        // The key set starts with existing website entries, and each imported row adds its own
        // key. Add returns false on a repeat, so a row is flagged when it matches the vault or an
        // earlier row, while that first row is not flagged.
        HashSet<(string, string)> keys = existing.Where(entry => entry.TemplateId == "website").Select(DuplicateKey).ToHashSet();
        var result = new List<CsvCandidate>(table.Rows.Length);
        foreach (string[] row in table.Rows)
        {
            // An unmapped column (-1) reads as an empty string.
            string Value(int column) => column < 0 ? "" : row[column];
            string title = Value(mapping.Title).Trim(), url = Value(mapping.Url).Trim(), user = Value(mapping.User), password = Value(mapping.Password), notes = Value(mapping.Notes);
            // Only title and URL are trimmed, so whitespace in usernames, passwords and notes is
            // kept, and a row is skipped only when every mapped value is empty.
            if (title.Length + url.Length + user.Length + password.Length + notes.Length is 0) continue;
            if (title.Length > 512 || url.Length > 4096 || user.Length > 4096 || password.Length > 4096 || notes.Length > 65_536)
                throw new InvalidDataException("Eine CSV-Zeile enthält einen Wert, der die maximale Feldlänge überschreitet.");
            var fields = ImmutableDictionary<string, string>.Empty.Add("url", url).Add("username", user).Add("password", password);
            string displayTitle = title.Length > 0 ? title : Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0 ? uri.Host : "Importierter Eintrag";
            var entry = new Entry(Guid.NewGuid(), null, displayTitle, "website", fields, notes);
            bool duplicate = !keys.Add(DuplicateKey(entry));
            result.Add(new(entry, duplicate));
        }
        return [.. result];
    }

    private static (string, string) DuplicateKey(Entry entry)
    {
        string url = entry.Fields.GetValueOrDefault("url", "").Trim();
        string address = url.Length is 0 ? entry.Title.Trim().ToUpperInvariant() : url;
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https") address = uri.AbsoluteUri.TrimEnd('/');
        return (address, entry.Fields.GetValueOrDefault("username", ""));
    }

    private static int HeaderCount(byte[] bytes, string delimiter)
    {
        using TextFieldParser parser = CreateParser(bytes, delimiter);
        // A header that fails to parse counts as zero fields for this delimiter.
        try { return parser.ReadFields()?.Length ?? 0; } catch (MalformedLineException) { return 0; }
    }

    private static TextFieldParser CreateParser(byte[] bytes, string delimiter)
    {
        // The decoder throws on invalid UTF-8 rather than replacing the bytes, and a byte order
        // mark can still select its own encoding.
        var parser = new TextFieldParser(new MemoryStream(bytes, false), new System.Text.UTF8Encoding(false, true), true)
        {
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(delimiter);
        return parser;
    }

    /// <summary>
    /// Returns the first header, in file order, that equals any alias once trimmed, ignoring case.
    /// </summary>
    private static int Find(string[] headers, params string[] aliases) =>
        Array.FindIndex(headers, heading => aliases.Contains(heading.Trim(), StringComparer.OrdinalIgnoreCase));
}
