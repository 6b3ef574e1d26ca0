using System.Buffers.Binary;

namespace Vault.Core;

/// <summary>Eine Datei im Speicher — etwa ein Anhang.</summary>
/// <param name="Name">Der bei der Auswahl vergebene Anzeigename, nicht der Pfad.</param>
/// <param name="Bytes">Der Inhalt.</param>
public record VaultFile(string Name, ReadOnlyMemory<byte> Bytes)
{
    /// <summary>Erlaubter Umfang eines einzelnen Anhangs.</summary>
    public const int MaxBytes = 5 * 1024 * 1024;

    /// <summary>Höchstumfang aller Anhänge zusammen.</summary>
    internal const int MaxTotalBytes = 12 * 1024 * 1024;

    /// <summary>Ob der Inhalt ein PDF ist — nach den ersten Bytes, nicht nach der Endung. Bestätigt ein Dokument, sagt aber nicht, ob ein aktiver Inhalt an Bord ist.</summary>
    internal bool IsPdf => Bytes.Span[..Math.Min(Bytes.Length, 1024)].IndexOf("%PDF-"u8) >= 0;

    /// <summary>Ob der Inhalt die Begrenzungen einhält.</summary>
    internal virtual bool IsValid() =>
        Name is { Length: > 0 and <= 255 } && !string.IsNullOrWhiteSpace(Name) &&
        !Name.Any(char.IsControl) && Name.IndexOfAny(['/', '\\']) < 0 && Bytes.Length <= MaxBytes;
}

/// <summary>Ein Bild, das als Eintragsbild hinterlegt werden kann.</summary>
public sealed record VaultImage(string Name, ReadOnlyMemory<byte> Bytes) : VaultFile(Name, Bytes)
{
    /// <summary>Ob die Bytes ein bekanntes Bildformat enthalten — unabhängig von der Dateiendung.</summary>
    internal override bool IsValid() => base.IsValid() && HasSupportedSignature(Bytes.Span);

    /// <summary>
    /// Only the leading bytes are checked. Because &amp;&amp; binds tighter than ||, the length
    /// check guards only the last alternative. It keeps bytes[8..] from throwing on inputs shorter
    /// than eight bytes and makes WEBP sit whole at bytes 8 to 11. Short or empty spans simply fail
    /// StartsWith in the other two.
    /// </summary>
    private static bool HasSupportedSignature(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]) ||
        bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]) ||
        bytes.Length >= 12 && bytes.StartsWith("RIFF"u8) && bytes[8..].StartsWith("WEBP"u8);
}
