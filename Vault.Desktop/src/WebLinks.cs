using System.Text.RegularExpressions;

namespace Vault.Desktop;

/// <summary>
/// Finds http and https links in free text. Only these two schemes ever become a link, so a
/// value like "javascript:" or "file:" is never offered for opening.
/// </summary>
internal static partial class WebLinks
{
    /// <summary>A link found in a text: its position, its length and the address it opens.</summary>
    internal readonly record struct LinkMatch(int Start, int Length, Uri Address);

    /// <summary>
    /// A link with its scheme runs up to the next whitespace, angle bracket or quote.
    /// </summary>
    [GeneratedRegex(@"\bhttps?://[^\s<>""]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Addresses();

    /// <summary>
    /// Links as above, and bare hosts: at least one dot and a top-level name of letters, not after a
    /// letter, digit, '_', '@', '.', '-' or '/', so the domain of an e-mail address is no link.
    /// </summary>
    [GeneratedRegex(@"\bhttps?://[^\s<>""]+|(?<![\w@.\-/])(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,63}(?::\d{1,5})?(?:[/?#][^\s<>""]*)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AddressesOrHosts();

    internal static IReadOnlyList<Uri> Find(string text, bool allowBareHost = false) =>
        FindMatches(text, allowBareHost).Select(match => match.Address).ToArray();

    internal static IReadOnlyList<LinkMatch> FindMatches(string text, bool allowBareHost)
    {
        var matches = new List<LinkMatch>();
        foreach (Match found in (allowBareHost ? AddressesOrHosts() : Addresses()).Matches(text))
        {
            var length = TrimmedLength(found.Value);
            var candidate = found.Value[..length];
            // A bare host is opened over https.
            if (!candidate.Contains("://", StringComparison.Ordinal)) candidate = "https://" + candidate;
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var address) && IsSupported(address))
                matches.Add(new LinkMatch(found.Index, length, address));
        }
        return matches;
    }

    internal static bool IsSupported(Uri address) =>
        address.IsAbsoluteUri &&
        (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps) &&
        address.Host.Length > 0;

    /// <summary>
    /// Punctuation that ends a sentence is not part of the link, and neither is a closing bracket
    /// without its opening one inside the link: "(siehe https://example.org/a)." ends at "a".
    /// </summary>
    private static int TrimmedLength(string value)
    {
        var length = value.Length;
        while (length > 0)
        {
            var last = value[length - 1];
            var open = last switch { ')' => '(', ']' => '[', '}' => '{', _ => '\0' };
            if (".,;:!?'\u201C\u201D\u2018\u2019".Contains(last) ||
                open != '\0' && value.AsSpan(0, length).Count(open) < value.AsSpan(0, length).Count(last))
                length--;
            else break;
        }
        return length;
    }
}
