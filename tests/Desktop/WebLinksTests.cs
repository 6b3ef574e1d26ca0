/*
 * Checks that link detection finds http and https links in free text, and finds bare hosts only on
 * request.
 */
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class WebLinksTests
{
    [Fact]
    public void FindsHttpLinksWithoutTrailingPunctuation()
    {
        // The closing parenthesis and period must stay outside the match, and the mail address and
        // ftp link must give no match.
        const string text = "Login (siehe https://example.org/a_b?x=1). Mail: anna@example.org, ftp://example.org";
        var match = Assert.Single(WebLinks.FindMatches(text, false));
        Assert.Equal("https://example.org/a_b?x=1", text.Substring(match.Start, match.Length));
        Assert.Equal(new Uri("https://example.org/a_b?x=1"), match.Address);
        // Without allowBareHost a host with no scheme is not a link; with it, https is added.
        Assert.Empty(WebLinks.Find("example.org/login"));
        Assert.Equal([new Uri("https://example.org/login")], WebLinks.Find("example.org/login", allowBareHost: true));
    }
}
