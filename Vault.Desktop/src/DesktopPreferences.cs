using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>
/// The program's settings, kept as plain JSON files in the portable program folder: the settings
/// in "Einstellungen", the template library in "Vorlagen" and the default backups in
/// "Sicherungen", all beside the program. A setter returns false when the value could not be
/// written; the value in use then stays the stored one.
/// </summary>
internal sealed class DesktopPreferences
{
    /// <summary>
    /// The instance the program uses: its settings live beside the program itself.
    /// </summary>
    internal static DesktopPreferences Local { get; } = new(AppContext.BaseDirectory);

    /// <summary>
    /// The window remembers at most this many entry uses, so the stored list is kept to the same
    /// bound.
    /// </summary>
    internal const int EntryUseLimit = 500;
    internal const int DefaultBackupCount = 12;

    /// <summary>
    /// Missing or null values for required record members fail to read, so a damaged value falls
    /// back to its default instead of handing the window a half-filled record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    private readonly Lock gate = new();
    private JsonObject settings;
    private Dictionary<Guid, DateTimeOffset> entryUse;

    internal DesktopPreferences(string rootDirectory)
    {
        RootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        SettingsDirectory = Path.Combine(RootDirectory, "Einstellungen");
        TemplatesDirectory = Path.Combine(RootDirectory, "Vorlagen");
        DefaultBackupDirectory = Path.Combine(RootDirectory, "Sicherungen");
        settings = Load(SettingsFile, new JsonObject());
        entryUse = Load(EntryUseFile, new Dictionary<Guid, DateTimeOffset>());
        try
        {
            // A probe file shows at start whether the folder can be written, for example on a
            // write-protected USB stick, instead of only at the first save.
            Directory.CreateDirectory(SettingsDirectory);
            using (new FileStream(Path.Combine(SettingsDirectory, Path.GetRandomFileName()), FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            InitializationWarning = $"Der Einstellungsordner „{SettingsDirectory}“ kann nicht beschrieben werden. Einstellungen werden nicht gespeichert.";
        }
    }

    internal string RootDirectory { get; }
    internal string SettingsDirectory { get; }
    internal string TemplatesDirectory { get; }
    internal string DefaultBackupDirectory { get; }

    /// <summary>
    /// Set when the settings could not be read or the settings folder cannot be written; the
    /// window shows it in its status line.
    /// </summary>
    internal string? InitializationWarning { get; private set; }

    private string SettingsFile => Path.Combine(SettingsDirectory, "settings.json");
    private string EntryUseFile => Path.Combine(SettingsDirectory, "entry-use.json");

    internal bool IsLightTheme() => Read("lightTheme", false);
    internal bool SetTheme(bool dark) => Write("lightTheme", !dark);

    /// <summary>"favorites", "recent", "all", "uncategorized" or a category id.</summary>
    internal string GetStartupView() => Read("startupView", "all");
    internal bool SetStartupView(string view) => Write("startupView", view);

    internal IdleLockOptions GetIdleLockOptions() => Read("idleLock", new IdleLockOptions());
    internal bool RememberIdleLockOptions(IdleLockOptions options) => Write("idleLock", options);

    internal ClipboardOptions GetClipboardOptions() => Read("clipboard", new ClipboardOptions());
    internal bool RememberClipboardOptions(ClipboardOptions options) => Write("clipboard", options);

    internal BackupOptions GetBackupOptions() => Read("backups", new BackupOptions(DefaultBackupCount, null));
    internal bool RememberBackupOptions(BackupOptions options) => Write("backups", options);

    internal PasswordGeneratorOptions GetGeneratorOptions() => Read("generator", new PasswordGeneratorOptions());
    internal bool RememberGeneratorOptions(PasswordGeneratorOptions options) => Write("generator", options);

    internal WindowLayout? GetWindowLayout() => Read<WindowLayout?>("window", null);
    internal bool RememberWindowLayout(WindowLayout layout) => Write("window", layout);

    /// <summary>"system" or the id of a browser found on Windows.</summary>
    internal string GetLinkBrowser() => Read("linkBrowser", "system");
    internal bool SetLinkBrowser(string browser) => Write("linkBrowser", browser);

    internal bool BrowserEnabled() => Read("browserFill", false);
    internal bool SetBrowserEnabled(bool enabled) => Write("browserFill", enabled);

    internal bool UseNotificationArea() => Read("notificationArea", false);
    internal bool SetUseNotificationArea(bool enabled) => Write("notificationArea", enabled);

    internal bool HideOnClose() => Read("hideOnClose", false);
    internal bool SetHideOnClose(bool enabled) => Write("hideOnClose", enabled);

    internal bool ShowOpenWindowInTaskbar() => Read("openWindowInTaskbar", true);
    internal bool SetShowOpenWindowInTaskbar(bool enabled) => Write("openWindowInTaskbar", enabled);

    internal bool CheckForUpdatesAtStartup() => Read("updateCheck", true);
    internal bool SetCheckForUpdatesAtStartup(bool enabled) => Write("updateCheck", enabled);

    internal LastVaultLocation? GetLastVault() => Read<LastVaultLocation?>("lastVault", null);

    /// <summary>Called when a vault opens, so the next start preselects where it came from.</summary>
    internal bool RememberLastVault(LastVaultLocation vault) => Write("lastVault", vault);

    internal string? GetNextcloudServer() => Read<string?>("nextcloudServer", null);
    internal bool RememberNextcloudServer(Uri server) => Write("nextcloudServer", server.AbsoluteUri);

    internal bool UsesProtonDriveConnection() => Read("protonDrive", false);
    internal bool RememberProtonDriveConnection(bool connected) => Write("protonDrive", connected);

    /// <summary>A key file path remembered on this device for a vault identity.</summary>
    internal string? GetKnownKeyFilePath(string identity) =>
        Read<Dictionary<string, string>>("keyFiles", []).GetValueOrDefault(identity);

    internal bool RememberKeyFilePath(string identity, string path)
    {
        lock (gate)
        {
            var known = Read<Dictionary<string, string>>("keyFiles", []);
            known[identity] = path;
            return Write("keyFiles", known);
        }
    }

    internal WindowsHelloVault.Enrollment? GetHelloEnrollment(string vaultId) =>
        Read<Dictionary<string, WindowsHelloVault.Enrollment>>("windowsHello", []).GetValueOrDefault(vaultId);

    /// <summary>
    /// Stores or, with null, removes the enrollment of a vault and returns the one it replaced, so
    /// the caller can delete that key. Throws IOException when the change cannot be written.
    /// </summary>
    internal WindowsHelloVault.Enrollment? UpdateHelloEnrollment(string vaultId, WindowsHelloVault.Enrollment? enrollment)
    {
        lock (gate)
        {
            var enrollments = Read<Dictionary<string, WindowsHelloVault.Enrollment>>("windowsHello", []);
            enrollments.Remove(vaultId, out var previous);
            if (enrollment is not null) enrollments[vaultId] = enrollment;
            if (!Write("windowsHello", enrollments))
                throw new IOException("Die Windows-Hello-Einrichtung konnte nicht gespeichert werden.");
            return previous;
        }
    }

    /// <summary>
    /// App keys and WebDAV profiles come from the "cloud" section of the settings file when it has
    /// one; otherwise the registrations built into this edition and empty profiles apply.
    /// </summary>
    internal CloudSettings GetCloudSettings()
    {
        var stored = Read<StoredCloudSettings?>("cloud", null);
        return new(stored?.DropboxAppKey ?? DropboxSession.DefaultAppKey,
            stored?.OneDriveClientId ?? OneDriveSession.DefaultClientId,
            stored?.Nextcloud ?? WebDavProfile.Empty, stored?.WebDav ?? WebDavProfile.Empty);
    }

    /// <summary>
    /// The user's own Google OAuth desktop client: the JSON file downloaded from Google, saved as
    /// google-drive-client.json in the settings folder. Null while it is missing or invalid.
    /// </summary>
    internal GoogleDriveRegistration? GetGoogleDriveRegistration()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(SettingsDirectory, "google-drive-client.json")));
            // Google wraps a desktop client in "installed"; a bare client object is read as is.
            var client = document.RootElement.TryGetProperty("installed", out var installed) ? installed : document.RootElement;
            return client.Deserialize<GoogleDriveRegistration>() is { IsValid: true } registration ? registration : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The app's own OAuth client for Box or STRATO HiDrive, read from "&lt;storage id&gt;-client.json"
    /// in the settings folder. Every other storage has none.
    /// </summary>
    internal BrowserOAuthSession.Registration? GetBrowserRegistration(StorageChoice choice)
    {
        if (choice != StorageChoice.Box && choice != StorageChoice.StratoHiDrive) return null;
        try
        {
            var credentials = JsonSerializer.Deserialize<CloudAppCredentials>(
                File.ReadAllBytes(Path.Combine(SettingsDirectory, choice.Id + "-client.json")));
            if (credentials is not { IsValid: true }) return null;
            return choice == StorageChoice.Box ? credentials.ForBox() : credentials.ForStrato();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The stored login of a cloud service. The registration (the app's client id) is kept with
    /// it, so a login made for another registration is not restored.
    /// </summary>
    internal CloudLoginCache OpenCloudLogin(string name, string registration) =>
        new(Path.Combine(SettingsDirectory, "cloud-login-" + name + ".json"), registration);

    /// <summary>
    /// The vault opened at program start. Its master password is protected with Windows' data
    /// protection for the current user, so there is none elsewhere.
    /// </summary>
    internal AutoOpenVault? GetAutoOpenVault() =>
        OperatingSystem.IsWindows() && Read<StoredAutoOpen?>("autoOpen", null) is { } saved
            ? new AutoOpenVault(saved.Path, saved.KeyFilePath)
            : null;

    /// <summary>
    /// Unprotects the saved master password. When that fails and forgetUnreadable is set, the
    /// auto-open setting is removed, since it can never be used on this account again. This never
    /// throws, as it runs unattended at start.
    /// </summary>
    internal async Task<AutoOpenAccess> GetAutoOpenAccessAsync(bool forgetUnreadable)
    {
        if (!OperatingSystem.IsWindows() || Read<StoredAutoOpen?>("autoOpen", null) is not { } saved)
            return new(false, "", null);
        try
        {
            var password = await Task.Run(() => Unprotect(saved.Password));
            return new(true, password, saved.KeyFilePath);
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            if (forgetUnreadable) Write<StoredAutoOpen?>("autoOpen", null);
            return new(false, "", saved.KeyFilePath);
        }
    }

    /// <summary>
    /// Opens the vault with the password (and key file) first, so only a working combination is
    /// saved. A wrong password raises AuthenticationTagMismatchException; a failed write raises
    /// IOException.
    /// </summary>
    internal async Task<AutoOpenVault> SaveAutoOpenVaultAsync(string path, string password, string? keyFilePath)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Automatisches Öffnen gibt es nur unter Windows.");
        var vaultPath = Path.GetFullPath(path);
        var keyPath = keyFilePath is null ? null : Path.GetFullPath(keyFilePath);
        var file = await File.ReadAllBytesAsync(vaultPath);
        var key = keyPath is null ? [] : await KeyFile.ReadAsync(keyPath);
        try
        {
            await Task.Run(() => VaultCipher.Open(file, password, key).Cipher.Dispose());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        var protectedPassword = await Task.Run(() => Protect(password));
        if (!Write("autoOpen", new StoredAutoOpen(vaultPath, keyPath, protectedPassword)))
            throw new IOException("Die Einstellung für automatisches Öffnen konnte nicht gespeichert werden.");
        return new AutoOpenVault(vaultPath, keyPath);
    }

    /// <summary>Removes the auto-open vault and its password; throws IOException when it cannot.</summary>
    internal void ForgetAutoOpenVault()
    {
        lock (gate)
        {
            if (!settings.ContainsKey("autoOpen")) return;
            if (!Write("autoOpen", (StoredAutoOpen?)null))
                throw new IOException("Die gespeicherte Anmeldung konnte nicht gelöscht werden.");
        }
    }

    /// <summary>When each entry was last used, for the recent view after a restart.</summary>
    internal Dictionary<Guid, DateTimeOffset> GetEntryUse()
    {
        lock (gate) return new(entryUse);
    }

    internal bool RememberEntryUse(Guid id, DateTimeOffset time)
    {
        lock (gate)
        {
            var next = new Dictionary<Guid, DateTimeOffset>(entryUse) { [id] = time };
            if (next.Count > EntryUseLimit) next.Remove(next.MinBy(item => item.Value).Key);
            if (!TryWriteFile(EntryUseFile, JsonSerializer.SerializeToUtf8Bytes(next, JsonOptions))) return false;
            entryUse = next;
            return true;
        }
    }

    private T Read<T>(string key, T fallback)
    {
        lock (gate)
        {
            try
            {
                return settings[key] is { } node && node.Deserialize<T>(JsonOptions) is { } value ? value : fallback;
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
            {
                // A damaged or hand-edited value counts as unset.
                return fallback;
            }
        }
    }

    /// <summary>
    /// Writes the whole settings file with the new value (null removes it). The value in use
    /// changes only after the file was written.
    /// </summary>
    private bool Write<T>(string key, T value)
    {
        lock (gate)
        {
            var next = (JsonObject)settings.DeepClone();
            if (value is null) next.Remove(key);
            else next[key] = JsonSerializer.SerializeToNode(value, JsonOptions);
            if (!TryWriteFile(SettingsFile, Encoding.UTF8.GetBytes(next.ToJsonString(JsonOptions)))) return false;
            settings = next;
            return true;
        }
    }

    /// <summary>A file that cannot be read leaves its defaults in use and is reported.</summary>
    private T Load<T>(string path, T empty) where T : class
    {
        try
        {
            return ReadFile<T>(path) ?? empty;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException)
        {
            InitializationWarning = "Die gespeicherten Einstellungen konnten nicht gelesen werden. Es gelten die Vorgaben.";
            return empty;
        }
    }

    private static T? ReadFile<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), JsonOptions) : null;

    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so an interrupted write never
    /// leaves a half-written settings file.
    /// </summary>
    private static bool TryWriteFile(string path, byte[] bytes)
    {
        var temporary = path + "." + Path.GetRandomFileName() + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    private static string Protect(string password)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var bytes = Encoding.UTF8.GetBytes(password);
        try { return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static string Unprotect(string protectedPassword)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Where the last vault was opened: a storage id and the file path or address.</summary>
    internal record LastVaultLocation(string Provider, string Address, bool WebDav);

    /// <summary>
    /// The local vault file opened at program start. It is also a last vault location, so the
    /// window can preselect it like one.
    /// </summary>
    internal sealed record AutoOpenVault(string Path, string? KeyFilePath)
        : LastVaultLocation(StorageChoice.File.Id, Path, false)
    {
        internal static bool IsVaultPath(string path) =>
            System.IO.Path.GetExtension(path).Equals(".pvault", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The saved master password and key file path of the auto-open vault.</summary>
    internal sealed record AutoOpenAccess(bool Accessible, string MasterPassword, string? KeyPath);

    /// <summary>Backups kept per vault and their folder; a null folder is the default one.</summary>
    internal sealed record BackupOptions(int Count, string? Directory);

    /// <summary>The normal (not maximized) window size and the widths of the two list panes.</summary>
    internal sealed record WindowLayout(double Width, double Height, bool Maximized, bool CategoriesCollapsed,
        double CategoryWidth, double EntriesWidth);

    internal sealed record WebDavProfile(string Address, string UserName)
    {
        internal static WebDavProfile Empty { get; } = new("", "");
    }

    internal sealed record CloudSettings(string DropboxAppKey, Guid OneDriveClientId, WebDavProfile Nextcloud,
        WebDavProfile WebDav);

    private sealed record StoredCloudSettings(string? DropboxAppKey = null, Guid? OneDriveClientId = null,
        WebDavProfile? Nextcloud = null, WebDavProfile? WebDav = null);

    private sealed record StoredAutoOpen(string Path, string? KeyFilePath, string Password);

    /// <summary>
    /// One cloud login in its own file, protected with Windows' data protection for the current
    /// user. Off Windows nothing is stored or restored.
    /// </summary>
    internal sealed class CloudLoginCache(string path, string registration)
    {
        private readonly Lock gate = new();

        internal bool IsRemembered => File.Exists(path);

        /// <summary>
        /// With refresh set, only a login that is still remembered is replaced, so a token renewed
        /// after Forget does not bring the login back.
        /// </summary>
        internal bool Save(byte[] data, bool refresh)
        {
            if (!OperatingSystem.IsWindows()) return false;
            lock (gate)
            {
                if (refresh && !IsRemembered) return false;
                try
                {
                    var stored = new StoredLogin(registration,
                        Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)));
                    return TryWriteFile(path, JsonSerializer.SerializeToUtf8Bytes(stored, JsonOptions));
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }

        internal T? Restore<T>(Func<byte[], T> restore) where T : class
        {
            if (!OperatingSystem.IsWindows()) return null;
            byte[] data;
            try
            {
                lock (gate)
                {
                    if (ReadFile<StoredLogin>(path) is not { } stored || stored.Registration != registration) return null;
                    data = ProtectedData.Unprotect(Convert.FromBase64String(stored.Data), null, DataProtectionScope.CurrentUser);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                or FormatException or CryptographicException)
            {
                return null;
            }
            // The restored session may keep the bytes (OneDrive reads them at its first cache access).
            return restore(data);
        }

        internal bool Forget()
        {
            lock (gate)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    return true;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        private sealed record StoredLogin(string Registration, string Data);
    }
}
