using Vault.Core;

namespace Vault.Tests.Core;

/// <summary>Runs against the apache2 WebDAV server that tests/run.sh starts (VAULT_WEBDAV_URL).</summary>
public class WebDavVaultStoreTests
{
    /// <summary>
    /// This is null when the variable is unset, and each test then skips.
    /// </summary>
    private static readonly Uri? Server = Environment.GetEnvironmentVariable("VAULT_WEBDAV_URL") is { } url ? new(url) : null;

    /// <summary>
    /// Every store gets a fresh file name, so runs never see each other's vaults. The user is the
    /// part of the URL's user info before the colon.
    /// </summary>
    private static WebDavVaultStore Store(string password = "geheim-123") =>
        new(new Uri(Server!, $"tresor-{Guid.NewGuid():N}.pvault"), Server!.UserInfo.Split(':')[0], password);

    [Fact]
    public async Task WritesReadsAndRefusesAStaleRevision()
    {
        Assert.SkipWhen(Server is null, "VAULT_WEBDAV_URL is not set; tests/run.sh starts the server.");
        var store = Store();
        // The fresh file name holds no vault yet.
        await Assert.ThrowsAsync<FileNotFoundException>(() => store.ReadAsync());

        var first = await store.WriteAsync([1, 2, 3], null);
        var read = await store.ReadAsync();
        Assert.Equal([1, 2, 3], read.Bytes);
        Assert.Equal(first, read.Revision);

        // Apache marks the ETag of a file changed within the last second as weak, and If-Match
        // never matches a weak ETag.
        await Task.Delay(1100);
        var second = await store.WriteAsync([4, 5], read.Revision);
        Assert.NotEqual(first, second);
        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([6], first));
        // A null revision asks to create the file, which exists by now.
        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([6], null));
        Assert.Equal([4, 5], (await store.ReadAsync()).Bytes);
    }

    [Fact]
    public async Task RefusedLoginIsReported()
    {
        Assert.SkipWhen(Server is null, "VAULT_WEBDAV_URL is not set; tests/run.sh starts the server.");
        await Assert.ThrowsAsync<WebDavAuthenticationException>(() => Store("falsch").ReadAsync());
    }
}
