using System.Collections.Immutable;
using Vault.Core;

namespace Vault.Tests.Core;

public class VaultFileTests : IDisposable
{
    /// <summary>
    /// Each test instance works in its own temporary folder, which Dispose removes.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("vault-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The entries share URL and user name; only the title and the password differ.
    /// </summary>
    internal static VaultData SampleData(params (string Title, string Password)[] logins) =>
        VaultData.Empty with
        {
            Entries = [.. logins.Select(login => new Entry(Guid.NewGuid(), null, login.Title, "website",
                ImmutableDictionary<string, string>.Empty.Add("url", "https://example.org")
                    .Add("username", "anna").Add("password", login.Password), ""))]
        };

    [Fact]
    public async Task VaultWithKeyFileNeedsIt()
    {
        var keyPath = Path.Combine(folder, "schluessel.pvkey");
        await KeyFile.CreateAsync(keyPath);
        var key = await KeyFile.ReadAsync(keyPath);
        using var cipher = VaultCipher.Create("korrekt-pferd-batterie", key);
        var bytes = cipher.Encrypt(SampleData(("Bank", "x7#Qm!pL2vR9")));

        var (opened, data) = VaultCipher.Open(bytes, "korrekt-pferd-batterie", key);
        // The opened cipher is disposed straight away, since only the decrypted data is checked.
        opened.Dispose();
        Assert.Single(data.Entries);
        // An empty key is refused for a vault that was created with a key file.
        var missing = Assert.Throws<ArgumentException>(() => VaultCipher.Open(bytes, "korrekt-pferd-batterie", []));
        Assert.Equal("Dieser Tresor benötigt seine Schlüsseldatei.", missing.Message);
    }

    [Fact]
    public void TooShortMasterPasswordIsRefused()
    {
        // Four characters is below the eight-character minimum.
        var error = Assert.Throws<ArgumentException>(() => VaultCipher.Create("kurz", []));
        Assert.Equal("Das Masterpasswort braucht mindestens 8 Zeichen.", error.Message);
    }

    [Fact]
    public async Task WriteWithOldRevisionConflicts()
    {
        var store = new FileVaultStore(Path.Combine(folder, "tresor.pvault"));
        // A null revision creates the file, which must not exist yet.
        var first = await store.WriteAsync([1, 2, 3], null);
        await store.WriteAsync([4, 5, 6], first);

        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([7, 8, 9], first));
        // Creating over an existing file is a conflict as well.
        await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([7, 8, 9], null));
        Assert.Equal([4, 5, 6], (await store.ReadAsync()).Bytes);
    }

    [Fact]
    public async Task BackupsAreSavedListedNewestFirstAndPruned()
    {
        // At most two backups are kept per vault name.
        var backups = new VaultBackups(Path.Combine(folder, "Sicherungen"), 2);
        await backups.SaveAsync("vault-a", [1]);
        await backups.SaveAsync("vault-a", [2]);
        await backups.SaveAsync("vault-a", [3]);
        await backups.SaveAsync("vault-b", [9]);

        // Three saves of vault-a leave the last two, newest first. The copy of vault-b counts
        // separately.
        var versions = backups.List("vault-a").ToArray();
        Assert.Equal(2, versions.Length);
        Assert.Equal([3], await File.ReadAllBytesAsync(versions[0].Path));
        Assert.Equal([2], await File.ReadAllBytesAsync(versions[1].Path));
        Assert.Empty(backups.List("vault-c"));
    }
}
