using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Vault.Core;

/// <summary>
/// Encrypted copies of a vault in a folder: one subfolder per vault identity, one file per copy,
/// named by its UTC save time. Only the newest <c>count</c> copies are kept.
/// </summary>
public sealed class VaultBackups(string directory, int count)
{
    private const string TimeFormat = "yyyyMMdd-HHmmssfff";
    private const string Extension = ".pvault";

    /// <summary>One saved copy: its file, when it was saved and its size in bytes.</summary>
    public sealed record Version(string Path, DateTimeOffset SavedAt, long Size)
    {
        public override string ToString() => string.Create(CultureInfo.GetCultureInfo("de-DE"),
            $"{SavedAt.LocalDateTime:g} · {Size:N0} Bytes");
    }

    /// <summary>Writes a new copy, then removes the oldest ones past the count.</summary>
    public async Task SaveAsync(string identity, byte[] encrypted)
    {
        var folder = Directory.CreateDirectory(FolderOf(identity)).FullName;
        var now = DateTimeOffset.UtcNow;
        var path = Path.Combine(folder, now.ToString(TimeFormat, CultureInfo.InvariantCulture) + Extension);
        // A copy saved in the same millisecond gets the next free millisecond.
        while (File.Exists(path))
        {
            now = now.AddMilliseconds(1);
            path = Path.Combine(folder, now.ToString(TimeFormat, CultureInfo.InvariantCulture) + Extension);
        }
        await File.WriteAllBytesAsync(path, encrypted).ConfigureAwait(false);
        foreach (var old in List(identity).Skip(Math.Max(1, count)))
            File.Delete(old.Path);
    }

    /// <summary>The copies of one vault, newest first; none when the folder does not exist.</summary>
    public IEnumerable<Version> List(string identity)
    {
        var folder = new DirectoryInfo(FolderOf(identity));
        if (!folder.Exists) return [];
        return folder.EnumerateFiles("*" + Extension)
            .Select(file => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), TimeFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var saved)
                ? new Version(file.FullName, new DateTimeOffset(saved, TimeSpan.Zero), file.Length)
                : null)
            .OfType<Version>()
            .OrderByDescending(version => version.SavedAt)
            .ToArray();
    }

    /// <summary>
    /// The identity may name a path or a server, so the folder is named by its hash alone.
    /// </summary>
    private string FolderOf(string identity) =>
        Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32]);
}
