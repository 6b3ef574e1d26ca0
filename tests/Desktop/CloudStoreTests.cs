/*
 * Signs in to three cloud back ends through their OAuth sessions and runs one shared create, read
 * and conflict sequence against each vault store. Preferences builds a throwaway settings folder
 * from clients.json in the folder named by VAULT_CLOUD_DIR, so each test reads its app key or
 * client registration from a DesktopPreferences the way it would be stored on disk. If the
 * variable is unset, the tests skip. Each store gets only the session's GetAccessTokenAsync
 * delegate, so tokens are always fetched through the signed-in session.
 */
using System.Text.Json.Nodes;
using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

/// <summary>
/// Runs against the cloud stand-in that tests/run.sh starts (stubs/cloud, VAULT_CLOUD_DIR), with
/// the session and store classes that MainWindow joins: sign-in through the stand-in browser,
/// create, read back and a write with an old revision refused.
/// </summary>
public class CloudStoreTests
{
    /// <summary>
    /// This is read once, when the class is first used. A null value makes each test skip in
    /// Preferences rather than fail.
    /// </summary>
    private static readonly string? StandIn = Environment.GetEnvironmentVariable("VAULT_CLOUD_DIR");

    [Fact]
    public async Task Dropbox()
    {
        var preferences = Preferences();
        var session = await BrowserOAuthSession.SignInAsync(
            DropboxSession.Registration(preferences.GetCloudSettings().DropboxAppKey), Timeout());
        await CreateReadAndRefuseStale(new DropboxVaultStore(session.GetAccessTokenAsync));
    }

    [Fact]
    public async Task GoogleDrive()
    {
        var registration = Preferences().GetGoogleDriveRegistration();
        Assert.NotNull(registration);
        var session = await BrowserOAuthSession.SignInAsync(registration.Registration, Timeout());
        await CreateReadAndRefuseStale(new GoogleDriveVaultStore(session.GetAccessTokenAsync));
    }

    [Fact]
    public async Task OneDrive()
    {
        var session = await OneDriveSession.SignInAsync(Preferences().GetCloudSettings().OneDriveClientId, Timeout());
        Assert.Equal("nutzer@standin.invalid", session.AccountName);
        await CreateReadAndRefuseStale(new OneDriveVaultStore(session.GetAccessTokenAsync));
    }

    /// <summary>
    /// The first write passes null because nothing is stored yet, and every later write names the
    /// revision it read. Once a file exists, both a stale revision and null are refused with
    /// VaultConflictException, and the stored bytes stay [4, 5].
    /// </summary>
    private static async Task CreateReadAndRefuseStale(IVaultStore store)
    {
        var first = await store.WriteAsync([1, 2, 3], null);
        var read = await store.ReadAsync();
        Assert.Equal([1, 2, 3], read.Bytes);
        Assert.Equal(first, read.Revision);
        var second = await store.WriteAsync([4, 5], read.Revision);
        Assert.NotEqual(first, second);
        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([6], first));
        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([6], null));
        Assert.Equal([4, 5], (await store.ReadAsync()).Bytes);
    }

    /// <summary>
    /// A settings folder with the stand-in's app registrations, written as start.sh writes them.
    /// </summary>
    private static DesktopPreferences Preferences()
    {
        Assert.SkipWhen(StandIn is null, "VAULT_CLOUD_DIR is not set; tests/run.sh starts the cloud stand-in.");
        // clients.json must hold a cloud object and a googleDriveClient object, because both are
        // written into the settings folder below.
        var clients = JsonNode.Parse(File.ReadAllText(Path.Combine(StandIn, "clients.json")))!;
        var root = Directory.CreateTempSubdirectory("vault-cloud-").FullName;
        var settings = Directory.CreateDirectory(Path.Combine(root, "Einstellungen")).FullName;
        // cloud is deep-cloned because a JsonNode can have only one parent, and here it is placed
        // into a new JsonObject.
        File.WriteAllText(Path.Combine(settings, "settings.json"), new JsonObject { ["cloud"] = clients["cloud"]!.DeepClone() }.ToJsonString());
        File.WriteAllText(Path.Combine(settings, "google-drive-client.json"), clients["googleDriveClient"]!.ToJsonString());
        return new DesktopPreferences(root);
    }

    /// <summary>
    /// Each call starts its own 60-second countdown, so every sign-in has its own time limit.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
}
