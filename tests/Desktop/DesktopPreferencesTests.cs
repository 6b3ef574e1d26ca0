using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class DesktopPreferencesTests
{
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
