using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Vault.Desktop;

/// <summary>
/// Opens .pvault and .pvkey files from Explorer with this copy of the program, registered for the
/// current user under HKCU\Software\Classes. The open verb reads "Mit Samabhash öffnen".
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsFileAssociation
{
    private const string Classes = @"Software\Classes\";
    private const int AssociationChanged = 0x08000000;

    private static readonly (string Extension, string ProgId, string Description)[] Types =
    [
        (".pvault", "Belrenix.pvault", "Samabhash-Tresor"),
        (".pvkey", "Belrenix.pvkey", "Samabhash-Schlüsseldatei")
    ];

    private static string Command => $"\"{Environment.ProcessPath}\" \"%1\"";

    /// <summary>
    /// True when both types open with this program folder's executable.
    /// </summary>
    internal static bool IsRegistered() => Types.All(type =>
    {
        using var command = Registry.CurrentUser.OpenSubKey(Classes + type.ProgId + @"\shell\open\command");
        return command?.GetValue(null) is string value &&
            string.Equals(value, Command, StringComparison.OrdinalIgnoreCase);
    });

    internal static void Register()
    {
        foreach (var (extension, progId, description) in Types)
        {
            using (var program = Registry.CurrentUser.CreateSubKey(Classes + progId))
            {
                program.SetValue(null, description);
                using var open = program.CreateSubKey(@"shell\open");
                open.SetValue(null, "Mit Samabhash öffnen");
                using var command = open.CreateSubKey("command");
                command.SetValue(null, Command);
            }
            using var type = Registry.CurrentUser.CreateSubKey(Classes + extension);
            type.SetValue(null, progId);
            using var openWith = type.CreateSubKey("OpenWithProgids");
            openWith.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
        }
        // Explorer rereads the associations only when told.
        SHChangeNotify(AssociationChanged, 0, 0, 0);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
