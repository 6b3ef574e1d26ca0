using System.Diagnostics;
using Vault.Core;

namespace Vault.Tests.Core;

/// <summary>
/// Runs against the Nextcloud stand-in that tests/run.sh starts (VAULT_NEXTCLOUD_URL, with
/// SSL_CERT_FILE and the stand-in browser xdg-open on PATH).
/// </summary>
public class NextcloudSessionTests
{
    private static readonly string? Server = Environment.GetEnvironmentVariable("VAULT_NEXTCLOUD_URL");

    [Fact]
    public async Task SignsInKeepsTheVaultAndSignsOut()
    {
        Assert.SkipWhen(Server is null, "VAULT_NEXTCLOUD_URL is not set; tests/run.sh starts the stand-in.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Opens the login page the way the window does: in the default browser.
        var session = await NextcloudSession.SignInAsync(NextcloudSession.ParseServer(Server),
            login => Process.Start(new ProcessStartInfo(login.AbsoluteUri) { UseShellExecute = true })?.Dispose(),
            timeout.Token, pollInterval: TimeSpan.FromMilliseconds(200));
        var store = session.CreateStore(null);
        await Assert.ThrowsAsync<FileNotFoundException>(() => store.ReadAsync());

        var first = await store.WriteAsync([1, 2, 3], null);
        var read = await store.ReadAsync();
        Assert.Equal([1, 2, 3], read.Bytes);
        Assert.Equal(first, read.Revision);
        await store.WriteAsync([4, 5], first);
        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([6], first));

        Assert.True(await session.DisconnectAsync());
        await Assert.ThrowsAsync<WebDavAuthenticationException>(() => store.ReadAsync());
    }
}
