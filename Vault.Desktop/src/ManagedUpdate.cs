/*
 * Works out whether the running app is an installed or a portable copy and, for a downloaded
 * update, checks the installer and starts it silently against the current program folder.
 * DetectEdition returns null off Windows or when no edition can be established. TryLaunch repeats
 * that detection and stops if the result differs from the edition the update was built for. It
 * then compares size and SHA-256 with the package before starting the process with the folder,
 * edition and process id as arguments. Discard and RemoveDownload delete the downloaded file and
 * its folder and ignore I/O and access failures.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>Eine geprüfte Installation, die nach dem Beenden der App Windows übergeben wird.</summary>
internal sealed class ManagedUpdate(string installer, UpdatePackage package, UpdateEdition edition)
{
    /// <summary>
    /// Read from the current user's 64-bit registry view; its InstallLocation value is what marks
    /// this folder as an installed copy.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{A346C8CD-1CF7-4EBF-AA53-1D27EE1A6E76}_is1";

    internal static UpdateEdition? DetectEdition()
    {
        return OperatingSystem.IsWindows() ? DetectWindowsEdition() : null;
    }

    [SupportedOSPlatform("windows")]
    private static UpdateEdition? DetectWindowsEdition()
    {
        // The trailing separator is trimmed so the directory compares equal to the trimmed
        // InstallLocation below.
        string appDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // A process not started as that exact executable in the app folder counts as neither
        // edition.
        if (!string.Equals(Environment.ProcessPath,
            Path.Combine(appDirectory, "Belrenix.exe"), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser, RegistryView.Registry64);
            using RegistryKey? uninstallKey = baseKey.OpenSubKey(UninstallKey);
            // Installed only when the value is an absolute path that, once normalized and trimmed,
            // equals this directory ignoring case; a missing, relative or different value falls
            // through.
            if (uninstallKey?.GetValue("InstallLocation") is string installLocation
                && Path.IsPathFullyQualified(installLocation)
                && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation)),
                    appDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return UpdateEdition.Installed;
            }

            // Without a matching registration, an unins*.exe in the folder means an installation
            // not tied to this folder, so null; a folder without one counts as portable.
            return !Directory.EnumerateFiles(appDirectory, "unins*.exe").Any()
                ? UpdateEdition.Portable
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                                 or System.Security.SecurityException or ArgumentException)
        {
            // Registry, file-system and path errors of these types yield null instead of
            // propagating.
            return null;
        }
    }

    /// <summary>Startet das Setup unsichtbar und kehrt nach der Datei- und Prozessprüfung zurück.</summary>
    internal bool TryLaunch([NotNullWhen(false)] out string? error)
    {
        try
        {
            // If the folder became installed, portable or unrecognized after the package was
            // chosen, the setup would run against the wrong kind of copy.
            UpdateEdition? current = DetectEdition();
            if (current != edition)
            {
                throw new IOException("Der Belrenix-Programmordner hat sich geändert.");
            }

            using FileStream installerFile = new(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The stream opened above stays open until the method ends, and FileShare.Read blocks
            // other writers, so the file cannot be replaced between hashing and launch. Length is
            // checked before hashing, and ToHexString yields uppercase, hence the case-insensitive
            // compare.
            if (installerFile.Length != package.Bytes
                || !Convert.ToHexString(SHA256.HashData(installerFile))
                    .Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Die Prüfsumme des Updates stimmt nicht.");
            }

            ProcessStartInfo launch = new(installer) { UseShellExecute = false };
            // DIR points the setup at the current program folder; the two custom switches pass the
            // edition and this process id, formatted with invariant culture.
            string[] arguments =
            [
                "/SP-",
                "/SILENT",
                "/NORESTART",
                "/NOCLOSEAPPLICATIONS",
                "/NORESTARTAPPLICATIONS",
                $"/DIR={Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)}",
                $"/BELRENIXUPDATE={(edition == UpdateEdition.Portable ? "portable" : "installed")}",
                $"/BELRENIXPID={Environment.ProcessId.ToString(CultureInfo.InvariantCulture)}"
            ];
            // ArgumentList quotes each entry on its own, so a folder path with spaces stays one
            // argument.
            foreach (string argument in arguments)
            {
                launch.ArgumentList.Add(argument);
            }

            using Process process = Process.Start(launch)
                ?? throw new IOException("Windows hat das Setup nicht gestartet.");
            // Success means only that the process started; nothing waits for it, and disposing the
            // Process object leaves the setup running.
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                               or Win32Exception or InvalidDataException)
        {
            // Only the listed exception types become a user message; any other exception reaches
            // the caller.
            error = "Das Update konnte nicht gestartet werden. " + exception.Message;
            return false;
        }
    }

    internal void Discard()
    {
        // Removes the installer and then the folder that holds it.
        RemoveDownload(Path.GetDirectoryName(installer), installer);
    }

    internal static void RemoveDownload(string? directory, string? file)
    {
        try
        {
            if (file is not null)
            {
                File.Delete(file);
            }

            // The delete is not recursive, so a folder that still holds other files raises
            // IOException and stays in place.
            Directory.Delete(directory!);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
