using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class DesktopPreferencesTests
{
    [Fact]
    public void SettingsAreReadBackAfterARestart()
    {
        var root = Directory.CreateTempSubdirectory("vault-preferences-").FullName;
        try
        {
            var preferences = new DesktopPreferences(root);
            var entry = Guid.NewGuid();
            var used = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
            DesktopPreferences.LastVaultLocation vault = new("webdav", "https://server.example/dav/tresor.pvault", true);
            DesktopPreferences.WindowLayout layout = new(1200, 800, true, false, 240, 320);
            Assert.Null(preferences.InitializationWarning);
            Assert.True(preferences.RememberLastVault(vault));
            Assert.True(preferences.RememberIdleLockOptions(new IdleLockOptions(true, 25)));
            Assert.True(preferences.RememberClipboardOptions(new ClipboardOptions(false, 7, false)));
            Assert.True(preferences.RememberBackupOptions(new(5, Path.Combine(root, "Kopien"))));
            Assert.True(preferences.RememberWindowLayout(layout));
            Assert.True(preferences.RememberEntryUse(entry, used));
            Assert.True(preferences.SetTheme(false));

            var restarted = new DesktopPreferences(root);

            Assert.Equal(Path.Combine(root, "Einstellungen"), restarted.SettingsDirectory);
            Assert.Equal(vault, restarted.GetLastVault());
            Assert.Equal(new IdleLockOptions(true, 25), restarted.GetIdleLockOptions());
            Assert.Equal(new ClipboardOptions(false, 7, false), restarted.GetClipboardOptions());
            Assert.Equal(new(5, Path.Combine(root, "Kopien")), restarted.GetBackupOptions());
            Assert.Equal(layout, restarted.GetWindowLayout());
            Assert.Equal(used, restarted.GetEntryUse()[entry]);
            Assert.True(restarted.IsLightTheme());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void AFolderThatCannotBeWrittenIsReported()
    {
        // A path below a regular file can never become a folder, not even for root.
        var file = Path.GetTempFileName();
        try
        {
            var preferences = new DesktopPreferences(Path.Combine(file, "Samabhash"));

            Assert.NotNull(preferences.InitializationWarning);
            Assert.False(preferences.SetTheme(false));
            Assert.False(preferences.IsLightTheme());
            Assert.False(preferences.RememberEntryUse(Guid.NewGuid(), DateTimeOffset.UtcNow));
            Assert.Equal(new(12, null), preferences.GetBackupOptions());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
