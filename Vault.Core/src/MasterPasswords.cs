/*
 * Generates master passwords and rates a password as Empty, Weak, Medium or Strong. It applies a
 * length floor first, then a Zxcvbn score over at most the first 100 characters, with fixed common
 * terms penalized.
 */
using Zxcvbn;

namespace Vault.Core;

public static class MasterPasswords
{
    private const int EvaluationLimit = 100;
    private static readonly string[] CommonTerms = ["belrenix", "passwort", "geheim", "geheimnis", "passwortmanager"];

    public static string Generate() => PasswordGenerator.Generate(24, true, true);

    public static PasswordStrength EstimateStrength(string password)
    {
        if (password.Length == 0)
        {
            return PasswordStrength.Empty;
        }
        // Counting runes makes a surrogate pair count as one character toward the minimum length.
        if (string.IsNullOrWhiteSpace(password) || password.EnumerateRunes().Count() < VaultCipher.MinimumPasswordLength)
        {
            return PasswordStrength.Weak;
        }
        var evaluationLength = Math.Min(password.Length, EvaluationLimit);
        // Drops the last char when the cut would split a surrogate pair, so a high surrogate at
        // index 99 leaves 99 chars.
        if (evaluationLength < password.Length && char.IsHighSurrogate(password[evaluationLength - 1]))
        {
            evaluationLength--;
        }
        var result = Zxcvbn.Zxcvbn.MatchPassword(password[..evaluationLength], CommonTerms);
        return result.Score switch
        {
            >= 4 => PasswordStrength.Strong,
            >= 3 => PasswordStrength.Medium,
            _ => PasswordStrength.Weak
        };
    }
}
