using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>
/// Reads the signed update offer from the update server and downloads its packages. The offer is
/// the JSON of an UpdateRelease, sent base64-encoded together with its ECDSA P-256 signature
/// (SHA-256, IEEE P1363) so the signed bytes reach the check unchanged.
/// </summary>
internal sealed class UpdateClient : IDisposable
{
    private static readonly Uri UpdateServer = new("https://updates.example/");

    // Missing or null fields fail parsing instead of leaving a release with null packages.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly HttpClient client;
    private readonly ECDsa publicKey = ECDsa.Create();
    private readonly Uri server;

    /// <summary>
    /// The handler is owned from here on. The server address only differs from the update server
    /// in tests.
    /// </summary>
    internal UpdateClient(HttpMessageHandler handler, string publicKeyPem, Uri? server = null)
    {
        publicKey.ImportFromPem(publicKeyPem);
        client = new HttpClient(handler);
        this.server = server ?? UpdateServer;
    }

    /// <summary>
    /// Returns the offered release when it is newer than the current version, otherwise null.
    /// An offer that is not signed with the update key raises InvalidDataException.
    /// </summary>
    internal async Task<UpdateRelease?> CheckAsync(Version current, CancellationToken token)
    {
        // A redirect or any other non-success status raises HttpRequestException here.
        var signedJson = await client.GetByteArrayAsync(new Uri(server, "release.json"), token);
        UpdateRelease release;
        try
        {
            // A JSON null reads as no offer and counts as an invalid one.
            var signed = JsonSerializer.Deserialize<SignedOffer>(signedJson, Json) ?? throw new JsonException();
            if (!publicKey.VerifyData(signed.Offer, signed.Signature, HashAlgorithmName.SHA256))
            {
                throw new InvalidDataException("Das Updateangebot ist nicht gültig signiert.");
            }
            release = JsonSerializer.Deserialize<UpdateRelease>(signed.Offer, Json) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Das Updateangebot ist ungültig.");
        }
        // Both sides count as major.minor.build, so 1.2.0 equals the assembly version 1.2.0.0.
        return ThreeParts(release.Version) > ThreeParts(current) ? release : null;
    }

    /// <summary>
    /// Downloads the package into the directory and returns its path. The file gets its final name
    /// only after size and SHA-256 match; otherwise nothing is left behind.
    /// </summary>
    internal async Task<string> DownloadAsync(UpdatePackage package, string directory, CancellationToken token)
    {
        var path = Path.Combine(directory, package.FileName);
        var partial = path + ".download";
        using var response = await client.GetAsync(new Uri(server, Uri.EscapeDataString(package.FileName)),
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var body = await response.Content.ReadAsStreamAsync(token))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, token)) > 0)
                {
                    // Stops as soon as the download runs past the announced size.
                    total += read;
                    if (total > package.Bytes) break;
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            if (total != package.Bytes ||
                !Convert.ToHexString(hash.GetHashAndReset()).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Die Prüfsumme des Updates stimmt nicht.");
            }
            File.Move(partial, path, true);
            return path;
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }

    public void Dispose()
    {
        client.Dispose();
        publicKey.Dispose();
    }

    private static Version ThreeParts(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));

    private sealed record SignedOffer(byte[] Offer, byte[] Signature);
}
