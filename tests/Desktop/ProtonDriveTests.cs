/*
 * Runs the Proton Drive command-line client against a stub executable, along the same sign-in and
 * store path the window uses, and checks sign-in state, a missing file, revisioned writes with
 * conflict refusal, and sign-out. The stub is linked in as ProtonDrive/proton-drive under the
 * temporary root passed to ProtonDriveCli.OpenAsync. The store receives only the cli's RunAsync,
 * so all store traffic goes through that runner.
 */
using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

/// <summary>Runs the Proton Drive stand-in (stubs/proton-drive) linked into a temporary program folder.</summary>
public class ProtonDriveTests
{
    [Fact]
    public async Task SignsInSavesTwiceAndSignsOut()
    {
        // The stub path is found by climbing four folders up from the test output folder.
        var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/proton-drive/proton-drive"));
        var root = Directory.CreateTempSubdirectory("vault-proton-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "ProtonDrive"));
            File.CreateSymbolicLink(Path.Combine(root, "ProtonDrive", "proton-drive"), stub);
            var token = TestContext.Current.CancellationToken;

            // As MainWindow.CloudSignIn.cs signs in and MainWindow.CloudLogins.cs builds the store.
            var cli = await ProtonDriveCli.OpenAsync(root, token);
            Assert.False(await cli.IsSignedInAsync(token));
            await cli.SignInAsync(token);
            Assert.True(await cli.IsSignedInAsync(token));
            var store = new ProtonDriveVaultStore(cli.RunAsync);
            // Before any write, the store reports the missing vault as FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => store.ReadAsync(token));

            var first = await store.WriteAsync([1, 2, 3], null, token);
            var read = await store.ReadAsync(token);
            Assert.Equal([1, 2, 3], read.Bytes);
            Assert.Equal(first, read.Revision);
            var second = await store.WriteAsync([4, 5], first, token);
            Assert.NotEqual(first, second);
            // Writing with the first revision after the second write counts as stale, and the
            // stored bytes stay [4, 5].
            await Assert.ThrowsAsync<VaultConflictException>(() => store.WriteAsync([6], first, token));
            Assert.Equal([4, 5], (await store.ReadAsync(token)).Bytes);

            await cli.SignOutAsync(token);
            Assert.False(await cli.IsSignedInAsync(token));
            // After sign-out, a read raises CloudAuthenticationRequiredException rather than a
            // file error.
            await Assert.ThrowsAsync<CloudAuthenticationRequiredException>(() => store.ReadAsync(token));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
