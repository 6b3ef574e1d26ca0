/*
 * Builds random passwords from a caller-selected mix of uppercase letters, lowercase letters,
 * digits and symbols, drawn with the cryptographic random number generator. The options record
 * carries the length and class flags and can check itself. Generate validates the same rules by
 * throwing. It then concatenates the chosen classes into one alphabet and fills a stack buffer. It
 * redraws the whole buffer until every selected class appears at least once.
 */
using System.Security.Cryptography;
using System.Buffers;

namespace Vault.Core;

public sealed record PasswordGeneratorOptions(
    int Length = PasswordGenerator.DefaultLength,
    bool Uppercase = true,
    bool Lowercase = true,
    bool Numbers = true,
    bool Symbols = true)
{
    public bool HasCharacterTypes() => Uppercase || Lowercase || Numbers || Symbols;

    public bool IsValid()
    {
        // Valid means a length from 4 to 256 inclusive and at least one enabled class.
        return Length is >= PasswordGenerator.MinimumLength
            and <= PasswordGenerator.MaximumLength
            && HasCharacterTypes();
    }
}

public static class PasswordGenerator
{
    public const int MinimumLength = 4;
    public const int DefaultLength = 24;
    public const int MaximumLength = 256;

    private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    private const string Numbers = "0123456789";
    private const string Symbols = "-_.!@#$%&*+=";

    /// <summary>
    /// This overload always enables both letter cases and lets the caller choose only digits and
    /// symbols.
    /// </summary>
    public static string Generate(int length = DefaultLength,
        bool includeNumbers = true,
        bool includeSymbols = true)
        => Generate(new PasswordGeneratorOptions(length, true, true, includeNumbers, includeSymbols));

    public static string Generate(PasswordGeneratorOptions options)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Length, MinimumLength, "length");
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.Length, MaximumLength, "length");
        if (!options.HasCharacterTypes())
        {
            throw new ArgumentException("Wähle mindestens eine Zeichenart.", nameof(options));
        }

        // With all four classes the alphabet has 26+26+10+12 = 74 characters, so each position is
        // a uniform pick from 74.
        var alphabet = (options.Uppercase ? Uppercase : "")
            + (options.Lowercase ? Lowercase : "")
            + (options.Numbers ? Numbers : "")
            + (options.Symbols ? Symbols : "");
        // At the 256-character maximum this stack buffer is 512 bytes.
        Span<char> value = stackalloc char[options.Length];

        try
        {
            // The loop is rejection sampling: a draw missing any selected class is discarded whole
            // rather than patched, so every accepted password stays uniform over the passwords
            // that meet the rule. The minimum length of 4 guarantees that all four classes can
            // fit.
            while (true)
            {
                RandomNumberGenerator.GetItems(alphabet.AsSpan(), value);

                if (options.Uppercase && !value.ContainsAny(Uppercase.AsSpan())) continue;
                if (options.Lowercase && !value.ContainsAny(Lowercase.AsSpan())) continue;
                if (options.Numbers && !value.ContainsAny(Numbers.AsSpan())) continue;
                if (options.Symbols && !value.ContainsAny(Symbols.AsSpan())) continue;
                break;
            }

            return new string(value);
        }
        finally
        {
            // The returned string is a separate copy, so wiping the buffer here removes the stack
            // copy on success and on failure.
            CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(value));
        }
    }
}
