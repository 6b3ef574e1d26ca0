/*
 * Seals vault data into one authenticated file and opens it again. A password, plus an optional
 * 32-byte key file, is stretched with Argon2id over a random per-vault salt into an AES-GCM key,
 * which a VaultCipher holds until it is disposed. Each file starts with a signature, a format
 * version, a key-file flag, the salt and the nonce, and may add a length-prefixed UTF-8 hint
 * giving the key file's location. The whole header is authenticated with the payload, so changing
 * any header byte makes decryption fail. Every open path runs ParseHeader and ends in OpenWithKey,
 * which decrypts, deserializes and checks that the version byte fits the data, while Encrypt picks
 * that version from the same data features. Changing credentials re-encrypts under a fresh salt,
 * and the salt's hex form is the identity that saved passwords and backups are matched against.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Vault.Core;

/// <summary>
/// Holds a derived 32-byte key and the salt it came from; dispose it to zero the key.
/// </summary>
public sealed class VaultCipher : IDisposable
{
    /// <summary>
    /// 16,777,216 bytes, the limit for a whole vault file, enforced both when parsing and before
    /// writing.
    /// </summary>
    public const int MaxFileSize = 16 * 1024 * 1024;
    public const int KeyFileSize = 32;
    public const int MinimumPasswordLength = 8;
    public const int MaximumPasswordBytes = 4096;
    private static ReadOnlySpan<byte> Magic => "PVLT\r\n\u001A\n"u8;
    /// <summary>
    /// Versions 10, 12 and 14 are the variants of 9, 11 and 13 that also carry a key-file location
    /// hint, as 8 does on its own.
    /// </summary>
    private const byte LegacyVersion = 1, TypedEntryVersion = 2, CustomTemplateVersion = 3, RecoveryVersion = 4,
        ImageVersion = 5, AttachmentVersion = 6, PasswordChangeVersion = 7, KeyFileLocationVersion = 8,
        AdditionalFieldsVersion = 9, AdditionalFieldsWithKeyLocationVersion = 10, RemovedFieldsVersion = 11,
        RemovedFieldsWithKeyLocationVersion = 12, TypedTemplateFieldsVersion = 13,
        TypedTemplateFieldsWithKeyLocationVersion = 14;
    /// <summary>
    /// Signature at 0-7, version at 8, flags at 9, salt at 10-25 and nonce at 26-37 give a 38-byte
    /// fixed header, so without a hint the tag ends and the payload begins at 54. With a hint, a
    /// two-byte length sits at 38-39 and the text starts at 40.
    /// </summary>
    private const int VersionOffset = 8, FlagsOffset = VersionOffset + 1, SaltOffset = FlagsOffset + 1,
        SaltSize = 16, NonceOffset = SaltOffset + SaltSize, NonceSize = 12, HeaderSize = NonceOffset + NonceSize,
        TagSize = 16, PayloadOffset = HeaderSize + TagSize, LocationOffset = HeaderSize + 2,
        MaxLocationBytes = 4096;
    /// <summary>
    /// Throws instead of substituting replacement characters, so malformed hint bytes or passwords
    /// are refused rather than altered.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Length counts the header bytes before the tag: 38 without a hint, or 40 plus the hint's byte
    /// length with one.
    /// </summary>
    private readonly record struct Header(bool RequiresKey, int Length, string? KeyFileLocation);

    internal sealed record KeyFileHint(string Identity, string Location);

    /// <summary>
    /// The salt is written into every file this instance encrypts; only the key is zeroed on
    /// Dispose.
    /// </summary>
    private readonly byte[] key, salt;
    private readonly bool needsKeyFile;
    private bool disposed;
    private VaultCipher(byte[] key, byte[] salt, bool needsKeyFile)
        { this.key = key; this.salt = salt; this.needsKeyFile = needsKeyFile; }

    public static VaultCipher Create(string password, ReadOnlySpan<byte> keyFile)
    {
        // Counts Unicode scalar values, so a character outside the Basic Multilingual Plane counts
        // once. A password made only of whitespace is refused whatever its length.
        if (password.EnumerateRunes().Count() < MinimumPasswordLength || string.IsNullOrWhiteSpace(password))
            throw new ArgumentException($"Das Masterpasswort braucht mindestens {MinimumPasswordLength} Zeichen.");
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new(DeriveKey(password, keyFile, salt), salt, keyFile.Length > 0);
    }

    /// <summary>
    /// Reads only the header, so the payload is never decrypted here.
    /// </summary>
    public static bool RequiresKeyFile(ReadOnlySpan<byte> file) => ParseHeader(file, file.Length).RequiresKey;

    /// <summary>
    /// The span may hold only the start of the file, and fileSize carries the full length, which is
    /// how ReadKeyFileHint validates a file without reading all of it.
    /// </summary>
    private static Header ParseHeader(ReadOnlySpan<byte> file, long fileSize)
    {
        // A total size above 54 leaves at least one ciphertext byte after the tag.
        if (file.Length < HeaderSize || fileSize <= PayloadOffset || fileSize > MaxFileSize ||
            !file[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("Die Datei ist kein gültiger Tresor oder überschreitet 16 MiB.");
        var version = file[VersionOffset];
        if (version is < LegacyVersion or > TypedTemplateFieldsWithKeyLocationVersion || file[FlagsOffset] > 1)
            throw new InvalidDataException("Diese Tresorversion wird nicht unterstützt.");
        bool requiresKey = file[FlagsOffset] == 1;
        if (version is not (KeyFileLocationVersion or AdditionalFieldsWithKeyLocationVersion
            or RemovedFieldsWithKeyLocationVersion or TypedTemplateFieldsWithKeyLocationVersion))
            return new(requiresKey, HeaderSize, null);
        // A hint is valid only when the key-file flag is set.
        if (!requiresKey || file.Length < LocationOffset)
            throw new InvalidDataException("Der Tresor enthält einen ungültigen Schlüsseldateihinweis.");
        var locationSize = BinaryPrimitives.ReadUInt16LittleEndian(file[HeaderSize..]);
        // Example: a 10-byte hint gives a header length of 50, the tag at 50-65 and the payload
        // from 66.
        int payloadOffset = LocationOffset + locationSize;
        // The full file must hold the tag and at least one payload byte after the hint.
        if (locationSize == 0 || locationSize > MaxLocationBytes || file.Length < payloadOffset ||
            fileSize <= payloadOffset + TagSize)
            throw new InvalidDataException("Der Tresor enthält einen ungültigen Schlüsseldateihinweis.");
        try
        {
            var location = StrictUtf8.GetString(file.Slice(LocationOffset, locationSize));
            if (!IsValidKeyFileLocation(location))
                throw new InvalidDataException("Der Tresor enthält einen ungültigen Schlüsseldateihinweis.");
            return new(requiresKey, payloadOffset, location);
        }
        catch (DecoderFallbackException ex)
        {
            // The strict decoder fails on invalid UTF-8 and is reported as a bad hint.
            throw new InvalidDataException("Der Tresor enthält einen ungültigen Schlüsseldateihinweis.", ex);
        }
    }

    /// <summary>
    /// Rejects control characters and the Unicode bidirectional embedding, override and isolate
    /// characters, which can make a displayed path differ from its stored text.
    /// </summary>
    private static bool IsValidKeyFileLocation(string location) => !string.IsNullOrWhiteSpace(location) &&
        !location.Any(character => char.IsControl(character) || character is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069');

    internal static KeyFileHint? ReadKeyFileHint(ReadOnlySpan<byte> file, long fileSize)
    {
        var header = ParseHeader(file, fileSize);
        // The identity is the salt in hex, the same value BackupIdentity gives.
        return header.RequiresKey
            ? new KeyFileHint(Convert.ToHexString(file.Slice(SaltOffset, SaltSize)), header.KeyFileLocation!)
            : null;
    }

    internal static async Task<KeyFileHint?> ReadKeyFileHintAsync(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, LocationOffset + MaxLocationBytes, FileOptions.Asynchronous);
        // 4136 bytes covers the largest header the parser accepts, 40 bytes plus a 4096-byte hint,
        // and stream.Length is passed so the size checks see the whole file.
        var prefix = new byte[LocationOffset + MaxLocationBytes];
        // A shorter file yields a short read rather than an exception, and ParseHeader then
        // rejects it if it is too small.
        var read = await stream.ReadAtLeastAsync(prefix, prefix.Length, throwOnEndOfStream: false)
            .ConfigureAwait(false);
        return ReadKeyFileHint(prefix.AsSpan(0, read), stream.Length);
    }

    public static (VaultCipher Cipher, VaultData Data) Open(
        ReadOnlySpan<byte> file, string password, ReadOnlySpan<byte> keyFile)
    {
        var header = ParseHeader(file, file.Length);
        // Equality means a mismatch: a key-file vault opened without a key file, or a plain vault
        // opened with one.
        if (header.RequiresKey == keyFile.IsEmpty)
            throw new ArgumentException(header.RequiresKey
                ? "Dieser Tresor benötigt seine Schlüsseldatei."
                : "Dieser Tresor verwendet keine Schlüsseldatei.");
        var salt = file.Slice(SaltOffset, SaltSize).ToArray();
        var key = DeriveKey(password, keyFile, salt);
        return OpenWithKey(file, key, salt, header);
    }

    internal static (VaultCipher Cipher, VaultData Data) OpenWithSavedPassword(
        ReadOnlySpan<byte> file, byte[] password, ReadOnlySpan<byte> keyFile, string identity)
    {
        var header = ParseHeader(file, file.Length);
        if (header.RequiresKey == keyFile.IsEmpty)
            throw new InvalidDataException(header.RequiresKey
                ? "Dieser Tresor benötigt seine Schlüsseldatei. Wähle sie unter Automatische Anmeldung aus."
                : "Dieser Tresor verwendet keine Schlüsseldatei. Entferne den hinterlegten Schlüsseldateipfad.");
        var salt = file.Slice(SaltOffset, SaltSize).ToArray();
        // Every credential change writes a new salt, so a saved password for an earlier salt is
        // refused here, before the Argon2 derivation runs.
        if (Convert.ToHexString(salt) != identity)
            throw new InvalidDataException("Der Tresor oder sein Masterpasswort wurde geändert. Öffne ihn manuell.");
        var key = DeriveKey(password, keyFile, salt);
        return OpenWithKey(file, key, salt, header);
    }

    internal byte[] ExportUnlockKey()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Returns a copy, so the caller keeps it after disposal; OpenWithUnlockKey accepts it
        // later without deriving again.
        return key.ToArray();
    }

    internal string BackupIdentity => Convert.ToHexString(salt);

    internal static (VaultCipher Cipher, byte[] Payload, string BackupIdentity) ChangePassword(
        ReadOnlySpan<byte> file, string currentPassword, string newPassword, ReadOnlySpan<byte> keyFile,
        string? keyFileLocation = null)
    {
        if (newPassword == currentPassword)
            throw new ArgumentException("Wähle ein anderes Masterpasswort als das bisherige.");
        // Passing the same key file as old and new leaves the key-file state unchanged.
        return ChangeCredentials(file, currentPassword, newPassword, keyFile, keyFile, keyFileLocation);
    }

    internal static (VaultCipher Cipher, byte[] Payload, string BackupIdentity) AddKeyFile(
        ReadOnlySpan<byte> file, string currentPassword, ReadOnlySpan<byte> newKeyFile, string keyFileLocation)
    {
        if (newKeyFile.Length != KeyFileSize)
            throw new ArgumentException("Die Schlüsseldatei muss genau 32 Bytes enthalten.");
        // Opening with an empty old key file means Open refuses a vault that already requires one.
        return ChangeCredentials(file, currentPassword, null, [], newKeyFile, keyFileLocation);
    }

    private static (VaultCipher Cipher, byte[] Payload, string BackupIdentity) ChangeCredentials(
        ReadOnlySpan<byte> file, string currentPassword, string? newPassword, ReadOnlySpan<byte> oldKeyFile,
        ReadOnlySpan<byte> newKeyFile, string? keyFileLocation)
    {
        var (cipher, data) = Open(file, currentPassword, oldKeyFile);
        using (cipher)
        {
            // Keeps the identity of the first salt across repeated changes, so older backups stay
            // linked to the vault.
            var identity = data.OriginalBackupIdentity ?? cipher.BackupIdentity;
            byte[] salt;
            // Both branches draw a new salt. Without a new password the current one is reused and
            // the key-file flag is set.
            var replacement = newPassword is null
                ? new VaultCipher(DeriveKey(currentPassword, newKeyFile, salt = RandomNumberGenerator.GetBytes(SaltSize)),
                    salt, true)
                : Create(newPassword, newKeyFile);
            try
            {
                // The caller owns the returned cipher, while the one opened above is disposed by
                // the using block either way.
                return (replacement, replacement.Encrypt(data with { OriginalBackupIdentity = identity },
                    keyFileLocation), identity);
            }
            catch { replacement.Dispose(); throw; }
        }
    }
    /// <summary>
    /// Salts are drawn fresh for each set of credentials, so a matching salt and flag point to a
    /// file written under this cipher's key.
    /// </summary>
    internal bool SharesBackupKey(ReadOnlySpan<byte> file)
        => RequiresKeyFile(file) == needsKeyFile && file.Slice(SaltOffset, SaltSize).SequenceEqual(salt);

    internal VaultData ReadRelatedSnapshot(ReadOnlySpan<byte> file)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!SharesBackupKey(file))
            throw new InvalidDataException("Diese Sicherung gehört zu einem anderen Tresor.");
        // OpenWithUnlockKey copies the key, so disposing the temporary cipher zeros the copy and
        // leaves this instance's key intact.
        var (cipher, data) = OpenWithUnlockKey(file, key);
        using (cipher) return data;
    }

    internal static (VaultCipher Cipher, VaultData Data) OpenWithUnlockKey(ReadOnlySpan<byte> file,
        ReadOnlySpan<byte> unlockKey)
    {
        var header = ParseHeader(file, file.Length);
        if (unlockKey.Length != KeyFileSize)
            throw new ArgumentException("Der Tresorschlüssel ist ungültig.");
        return OpenWithKey(file, unlockKey.ToArray(), file.Slice(SaltOffset, SaltSize).ToArray(), header);
    }

    private static (VaultCipher Cipher, VaultData Data) OpenWithKey(
        ReadOnlySpan<byte> file, byte[] key, byte[] salt, Header header)
    {
        // The tag starts at header.Length and the ciphertext follows it.
        int payloadOffset = header.Length + TagSize;
        var payload = new byte[file.Length - payloadOffset];
        // Until the key is handed to the new cipher this method owns it, so a failure zeros it,
        // and the plaintext buffer is zeroed in every case.
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // Everything before the tag is associated data, including the nonce and any hint.
            aes.Decrypt(file.Slice(NonceOffset, NonceSize), file[payloadOffset..],
                file.Slice(header.Length, TagSize), payload, file[..header.Length]);
            // Version 1 uses the legacy reader; every later version is JSON.
            var data = file[VersionOffset] == LegacyVersion
                ? LegacyVaultData.Read(payload)
                : JsonSerializer.Deserialize<VaultData>(payload)
                    ?? throw new InvalidDataException("Der Tresor enthält keine Daten.");
            data.Validate();
            var version = file[VersionOffset];
            // Mirrors Encrypt's choice. Typed template fields must be present exactly from version
            // 13. Below that, removed fields exactly from 11, and below 11, additional fields
            // exactly from 9. Below 8, a backup identity only at 7. Below 7, attachments only at
            // 6. Below 6, images only at 5. Below 4, custom templates only at 3 and never the
            // extended format.
            if (version >= TypedTemplateFieldsVersion != data.HasTypedTemplateFields ||
                (version < TypedTemplateFieldsVersion &&
                version >= RemovedFieldsVersion != data.HasRemovedFields) ||
                (version < RemovedFieldsVersion &&
                version >= AdditionalFieldsVersion != data.HasAdditionalFields) ||
                (version < KeyFileLocationVersion && version == PasswordChangeVersion !=
                data.OriginalBackupIdentity is not null) || (version < PasswordChangeVersion &&
                version == AttachmentVersion != data.Attachments is not null) ||
                (version < AttachmentVersion && version == ImageVersion != data.Images is not null) ||
                (version < RecoveryVersion && (version == CustomTemplateVersion !=
                !data.CustomTemplates.IsEmpty || data.UsesExtendedFormat)))
                throw new InvalidDataException("Die Tresorversion passt nicht zu den gespeicherten Daten.");
            return (new VaultCipher(key, salt, header.RequiresKey), data);
        }
        catch { CryptographicOperations.ZeroMemory(key); throw; }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Writes no key-file location hint.
    /// </summary>
    public byte[] Encrypt(VaultData data) => Encrypt(data, null);

    internal byte[] Encrypt(VaultData data, string? keyFileLocation)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        data.Validate();
        var payload = JsonSerializer.SerializeToUtf8Bytes(data);
        try
        {
            // Leaves room for the fixed header and tag within 16 MiB.
            if (payload.Length > MaxFileSize - PayloadOffset)
                throw new InvalidDataException("Der Tresor überschreitet die maximale Größe von 16 MiB.");
            // A hint is written only for key-file vaults with a valid location. Otherwise, or if
            // it exceeds 4096 bytes or would push the file past 16 MiB, it is dropped without
            // error and the plain header is used.
            int locationSize = needsKeyFile && keyFileLocation is not null &&
                IsValidKeyFileLocation(keyFileLocation) ? StrictUtf8.GetByteCount(keyFileLocation) : 0;
            bool encodeLocation = locationSize is > 0 and <= MaxLocationBytes &&
                LocationOffset + locationSize + TagSize + payload.Length <= MaxFileSize;
            // Example: a 20-byte hint gives 60 bytes of associated data, the tag at 60-75 and the
            // payload from 76.
            int associatedDataLength = encodeLocation ? LocationOffset + locationSize : HeaderSize;
            int tagOffset = associatedDataLength, payloadOffset = tagOffset + TagSize;
            var encrypted = new byte[payloadOffset + payload.Length];
            var header = encrypted.AsSpan(0, associatedDataLength);
            Magic.CopyTo(header);
            // Chooses the lowest version that expresses every feature present. For example,
            // removed fields with a hint give 12, and data with no extras or custom templates
            // gives 2. Version 1 is never written.
            header[VersionOffset] = data.HasTypedTemplateFields ? encodeLocation ? TypedTemplateFieldsWithKeyLocationVersion : TypedTemplateFieldsVersion : data.HasRemovedFields ? encodeLocation ? RemovedFieldsWithKeyLocationVersion : RemovedFieldsVersion : data.HasAdditionalFields ? encodeLocation ? AdditionalFieldsWithKeyLocationVersion : AdditionalFieldsVersion : encodeLocation ? KeyFileLocationVersion : data.OriginalBackupIdentity is not null ? PasswordChangeVersion : data.Attachments is not null ? AttachmentVersion : data.Images is not null ? ImageVersion : data.UsesExtendedFormat ? RecoveryVersion : data.CustomTemplates.IsEmpty ? TypedEntryVersion : CustomTemplateVersion;
            header[FlagsOffset] = (byte)(needsKeyFile ? 1 : 0);
            salt.CopyTo(header[SaltOffset..]);
            var nonce = header[NonceOffset..(NonceOffset + NonceSize)];
            // Each save draws a new random nonce because the same key encrypts every save. It is
            // written into the header before encryption so the tag covers it.
            RandomNumberGenerator.Fill(nonce);
            if (encodeLocation)
            {
                // Little-endian at 38-39, as ParseHeader reads it.
                BinaryPrimitives.WriteUInt16LittleEndian(header[HeaderSize..], (ushort)locationSize);
                StrictUtf8.GetBytes(keyFileLocation.AsSpan(), header[LocationOffset..]);
            }
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, payload, encrypted.AsSpan(payloadOffset),
                encrypted.AsSpan(tagOffset, TagSize), header);
            return encrypted;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (disposed) return;
        CryptographicOperations.ZeroMemory(key);
        disposed = true;
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> keyFile, byte[] salt)
    {
        // Unpaired surrogates make the strict encoder throw here.
        int byteLength = StrictUtf8.GetByteCount(password);
        if (byteLength is 0 or > MaximumPasswordBytes)
            throw new ArgumentException(
                $"Das Masterpasswort muss zwischen 1 und {MaximumPasswordBytes} UTF-8-Bytes lang sein.");
        var passwordBytes = StrictUtf8.GetBytes(password);
        try { return DeriveKey(passwordBytes, keyFile, salt); }
        finally { CryptographicOperations.ZeroMemory(passwordBytes); }
    }

    private static byte[] DeriveKey(byte[] passwordBytes, ReadOnlySpan<byte> keyFile, byte[] salt)
    {
        // Checked again on this path because OpenWithSavedPassword enters with password bytes
        // directly.
        if (keyFile.Length is not (0 or KeyFileSize))
            throw new ArgumentException(
                $"Die Schlüsseldatei muss genau {KeyFileSize} Bytes enthalten.");
        int byteLength = passwordBytes.Length;
        if (byteLength is 0 or > MaximumPasswordBytes)
            throw new ArgumentException(
                $"Das Masterpasswort muss zwischen 1 und {MaximumPasswordBytes} UTF-8-Bytes lang sein.");
        var secret = keyFile.ToArray();
        // Argon2id version 1.3 with 64 MiB of memory, 3 iterations and 4 lanes; the key file
        // becomes the Argon2 secret, so both it and the password are needed.
        var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13).WithMemoryAsKB(65536).WithIterations(3)
            .WithParallelism(4).WithSalt(salt);
        if (secret.Length > 0) parameters.WithSecret(secret);
        var built = parameters.Build();
        try
        {
            var generator = new Argon2BytesGenerator();
            generator.Init(built);
            // The 32-byte output is the AES-256 key, reusing KeyFileSize as its length.
            var derived = new byte[KeyFileSize];
            generator.GenerateBytes(passwordBytes, derived);
            return derived;
        }
        finally
        {
            // Clears the built parameters, the builder and the copy of the key file.
            built.Clear();
            parameters.Clear();
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
