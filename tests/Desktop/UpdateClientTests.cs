/*
 * Serves a release offer and its two packages over HTTP from within the test and checks that
 * UpdateClient accepts only a correctly signed offer for a newer version, and only a package whose
 * SHA-256 matches. The constructor picks a free port, starts the listener and ServeAsync, and
 * publishes release.json, which holds the offer bytes and an ECDSA P-256 signature over them. The
 * client gets the matching public key as PEM. The files dictionary is the shared state: ServeAsync
 * looks up each request in it, while the constructor and Publish fill it. Dispose stops the
 * listener and deletes the download folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vault.Core;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

/// <summary>
/// Serves a signed offer and its packages from a local HTTP listener on 127.0.0.1, signed with a
/// key made for the test.
/// </summary>
public sealed class UpdateClientTests : IDisposable
{
    private static readonly byte[] SetupBytes = Encoding.UTF8.GetBytes("setup-9.0.0");
    private readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Dictionary<string, byte[]> files = [];
    private readonly HttpListener listener = new();
    private readonly Uri address;
    private readonly string directory = Directory.CreateTempSubdirectory("update-test-").FullName;

    public UpdateClientTests()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        listener.Prefixes.Add(address.AbsoluteUri);
        listener.Start();
        // The task is discarded. The loop answers requests while the listener is listening.
        _ = ServeAsync();
        files["Setup.exe"] = SetupBytes;
        // Same length as announced, different content.
        files["Portable.zip"] = Encoding.UTF8.GetBytes("portable-9.0.X");
        // The offer announces 9.0.0 and the hash of portable-9.0.0, which is 14 bytes. So
        // Portable.zip matches the announced length but fails the SHA-256 check. The final true is
        // read back as ManagedSetup.
        var offer = JsonSerializer.SerializeToUtf8Bytes(new UpdateRelease(new Version(9, 0, 0),
            new UpdatePackage("Setup.exe", SetupBytes.Length, Convert.ToHexString(SHA256.HashData(SetupBytes))),
            new UpdatePackage("Portable.zip", 14, Convert.ToHexString(SHA256.HashData("portable-9.0.0"u8))),
            true), JsonSerializerOptions.Web);
        // The signature covers exactly the serialized offer bytes. Both go into release.json as
        // Base64 strings.
        Publish(offer, signer.SignData(offer, HashAlgorithmName.SHA256));
    }

    private UpdateClient Client() =>
        new(new SocketsHttpHandler { AllowAutoRedirect = false }, signer.ExportSubjectPublicKeyInfoPem(), address);

    private void Publish(byte[] offer, byte[] signature) =>
        files["release.json"] = JsonSerializer.SerializeToUtf8Bytes(new { offer, signature });

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            // The request path without its leading slash is the file key, so /Setup.exe gives
            // Setup.exe. Unknown names get a 404.
            var name = context.Request.Url!.AbsolutePath.TrimStart('/');
            if (files.TryGetValue(name, out var body)) await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    [Fact]
    public async Task FindsANewerSignedReleaseAndDownloadsItsSetup()
    {
        using var client = Client();
        var release = await client.CheckAsync(new Version(1, 0, 0, 0), TestContext.Current.CancellationToken);
        Assert.Equal(new Version(9, 0, 0), release!.Version);
        Assert.True(release.ManagedSetup);
        // The running version counts as 9.0.0, so the same release is not offered.
        Assert.Null(await client.CheckAsync(new Version(9, 0, 0, 0), TestContext.Current.CancellationToken));

        // The download is named after the package and placed in the given folder.
        var path = await client.DownloadAsync(release.Setup, directory, TestContext.Current.CancellationToken);
        Assert.Equal(Path.Combine(directory, "Setup.exe"), path);
        Assert.Equal(SetupBytes, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task RefusesAnOfferWithABadSignature()
    {
        // The offer is taken back out of release.json and signed again with a new key the client
        // does not know, so only the signature changes.
        var offer = JsonSerializer.Deserialize<JsonElement>(files["release.json"]).GetProperty("offer").GetBytesFromBase64();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(offer, other.SignData(offer, HashAlgorithmName.SHA256));
        using var client = Client();
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.CheckAsync(new Version(1, 0, 0), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task RefusesAPackageWhoseSha256DiffersAndLeavesNoFile()
    {
        using var client = Client();
        var release = await client.CheckAsync(new Version(1, 0, 0), TestContext.Current.CancellationToken);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.DownloadAsync(release!.Portable, directory, TestContext.Current.CancellationToken));
        // After the hash mismatch the folder must be empty, with not even a partial file left.
        Assert.Empty(Directory.EnumerateFileSystemEntries(directory));
    }

    public void Dispose()
    {
        listener.Close();
        signer.Dispose();
        Directory.Delete(directory, true);
    }
}
