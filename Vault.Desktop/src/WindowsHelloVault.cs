using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Vault.Desktop;

/// <summary>
/// Opens a vault with Windows Hello. Each enrollment creates its own RSA key in the Windows Hello
/// key storage provider (the key never leaves it) and keeps the vault's unlock key encrypted under
/// a random secret that only this key can decrypt, after the user has confirmed with Windows
/// Hello. When the vault uses a key file, the secret is mixed with it, so the key file stays
/// required.
/// </summary>
internal static class WindowsHelloVault
{
    private static readonly CngProvider HelloProvider = new("Microsoft Passport Key Storage Provider");
    private const int SecretSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// What the settings keep for one vault: the Windows Hello key, the secret encrypted with it
    /// and the unlock key encrypted with the secret (nonce, tag, ciphertext).
    /// </summary>
    internal sealed record Enrollment(Guid KeyId, byte[] ProtectedSecret, byte[] ProtectedKey);

    internal static string VaultId(string storageId, string storeName) => storageId + ":" + storeName;

    [SupportedOSPlatform("windows")]
    internal static Enrollment Enroll(byte[] unlockKey, byte[]? keyFile, nint window)
    {
        var keyId = Guid.NewGuid();
        var parameters = new CngKeyCreationParameters
        {
            Provider = HelloProvider,
            KeyUsage = CngKeyUsages.Decryption | CngKeyUsages.Signing,
            ParentWindowHandle = window
        };
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        // Every decryption asks for the Windows Hello gesture again; nothing is cached.
        parameters.Parameters.Add(new CngProperty("NgcCacheType", BitConverter.GetBytes(1), CngPropertyOptions.None));
        parameters.Parameters.Add(Prompt("Windows Hello für diesen Tresor einrichten"));
        var secret = RandomNumberGenerator.GetBytes(SecretSize);
        var wrapping = Array.Empty<byte>();
        try
        {
            // Creating the key asks for Windows Hello; encrypting needs only its public part.
            using var key = CngKey.Create(CngAlgorithm.Rsa, KeyName(keyId), parameters);
            byte[] protectedSecret;
            using (var rsa = new RSACng(key))
            {
                protectedSecret = rsa.Encrypt(secret, RSAEncryptionPadding.Pkcs1);
            }
            wrapping = WrappingKey(secret, keyFile);
            var protectedKey = new byte[NonceSize + TagSize + unlockKey.Length];
            var nonce = protectedKey.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(wrapping, TagSize))
            {
                aes.Encrypt(nonce, unlockKey, protectedKey.AsSpan(NonceSize + TagSize),
                    protectedKey.AsSpan(NonceSize, TagSize));
            }
            return new Enrollment(keyId, protectedSecret, protectedKey);
        }
        catch
        {
            TryDelete(keyId);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(wrapping);
        }
    }

    /// <summary>
    /// Asks for Windows Hello and returns the vault's unlock key. A missing or wrong key file, a
    /// refused gesture or a deleted key raise CryptographicException.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static byte[] Unlock(Enrollment enrollment, byte[]? keyFile, bool requiresKeyFile, nint window)
    {
        if (requiresKeyFile && keyFile is null)
        {
            throw new CryptographicException("Dieser Tresor benötigt seine Schlüsseldatei.");
        }
        byte[] secret;
        using (var key = CngKey.Open(KeyName(enrollment.KeyId), HelloProvider))
        {
            key.SetProperty(new CngProperty("HWND Handle", BitConverter.GetBytes((long)window), CngPropertyOptions.None));
            key.SetProperty(Prompt("Tresor mit Windows Hello öffnen"));
            using var rsa = new RSACng(key);
            secret = rsa.Decrypt(enrollment.ProtectedSecret, RSAEncryptionPadding.Pkcs1);
        }
        var wrapping = WrappingKey(secret, requiresKeyFile ? keyFile : null);
        try
        {
            var sealedKey = enrollment.ProtectedKey;
            var unlockKey = new byte[sealedKey.Length - NonceSize - TagSize];
            using var aes = new AesGcm(wrapping, TagSize);
            aes.Decrypt(sealedKey.AsSpan(0, NonceSize), sealedKey.AsSpan(NonceSize + TagSize),
                sealedKey.AsSpan(NonceSize, TagSize), unlockKey);
            return unlockKey;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(wrapping);
        }
    }

    /// <summary>
    /// Deletes the enrollment's Windows Hello key; false when it is gone already or cannot be
    /// deleted.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static bool TryDelete(Guid keyId)
    {
        try
        {
            if (!CngKey.Exists(KeyName(keyId), HelloProvider))
            {
                return false;
            }
            using var key = CngKey.Open(KeyName(keyId), HelloProvider);
            key.Delete();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keys of the Windows Hello provider are named "user SID//domain/subdomain/name".
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string KeyName(Guid keyId) =>
        $"{WindowsIdentity.GetCurrent().User!.Value}//Belrenix/Tresor/{keyId:N}";

    /// <summary>
    /// The text Windows Hello shows in its prompt, as a zero-terminated UTF-16 string.
    /// </summary>
    private static CngProperty Prompt(string text) =>
        new("Use Context", Encoding.Unicode.GetBytes(text + "\0"), CngPropertyOptions.None);

    private static byte[] WrappingKey(byte[] secret, byte[]? keyFile) =>
        keyFile is null ? secret.ToArray() : HMACSHA256.HashData(secret, keyFile);
}
