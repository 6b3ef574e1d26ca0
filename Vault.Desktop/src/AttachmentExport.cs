using Vault.Core;

namespace Vault.Desktop;

/// <summary>
/// Writes an image or attachment unencrypted into a folder. An existing file is never
/// overwritten: on a name clash the copy gets a number, "Scan.pdf" becomes "Scan (2).pdf".
/// </summary>
internal static class AttachmentExport
{
    /// <summary>Returns the path actually written.</summary>
    internal static async Task<string> WriteAsync(string directory, VaultFile file)
    {
        var stem = Path.GetFileNameWithoutExtension(file.Name);
        var extension = Path.GetExtension(file.Name);
        for (var number = 1; ; number++)
        {
            var path = Path.Combine(directory, number == 1 ? file.Name : $"{stem} ({number}){extension}");
            if (File.Exists(path) || Directory.Exists(path)) continue;
            FileStream stream;
            // CreateNew fails if another writer took the name since the check; the next number
            // is tried then.
            try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write); }
            catch (IOException) when (File.Exists(path)) { continue; }
            await using (stream)
                await stream.WriteAsync(file.Bytes);
            return path;
        }
    }
}
