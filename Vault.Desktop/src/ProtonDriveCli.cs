using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Vault.Core;

namespace Vault.Desktop;

/// <summary>
/// Runs the official Proton Drive command-line program that ships in the subfolder ProtonDrive
/// of the program folder. The program keeps its own login; each call starts it once with the
/// given arguments and collects its exit code, output and error text.
/// </summary>
internal sealed class ProtonDriveCli
{
    private const string FolderName = "ProtonDrive";
    private readonly string program;
    // The program keeps one login for all calls, so its commands run one at a time.
    private readonly SemaphoreSlim gate = new(1, 1);

    private ProtonDriveCli(string program) => this.program = program;

    /// <summary>The program is offered for Windows, Linux and macOS.</summary>
    internal static bool IsSupported =>
        OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    internal static bool IsAvailable(string root) => IsSupported && File.Exists(ProgramPath(root));

    /// <summary>
    /// Starts the program once to ask for its version, so a missing or broken program is
    /// reported before any login.
    /// </summary>
    internal static async Task<ProtonDriveCli> OpenAsync(string root, CancellationToken cancellationToken)
    {
        if (!IsAvailable(root))
            throw new FileNotFoundException("Die Proton Drive CLI fehlt im Unterordner ProtonDrive neben Samabhash.");
        var cli = new ProtonDriveCli(ProgramPath(root));
        var version = await cli.RunAsync(["--version"], cancellationToken).ConfigureAwait(false);
        if (version.ExitCode != 0)
            throw new IOException("Die Proton Drive CLI im Unterordner ProtonDrive lässt sich nicht starten.");
        return cli;
    }

    /// <summary>
    /// The program opens the Proton login in the browser and returns once the login is done.
    /// </summary>
    internal async Task SignInAsync(CancellationToken cancellationToken) =>
        (await RunAsync(["auth", "login"], cancellationToken).ConfigureAwait(false)).EnsureSuccess();

    /// <summary>
    /// Lists the top folder; a refused login means signed out, any other failure is thrown.
    /// </summary>
    internal async Task<bool> IsSignedInAsync(CancellationToken cancellationToken)
    {
        var result = await RunAsync(["filesystem", "list", "--json", "/my-files"], cancellationToken)
            .ConfigureAwait(false);
        if (result.RequiresLogin) return false;
        result.EnsureSuccess();
        return true;
    }

    /// <summary>Ends the program's login, also for its standalone use.</summary>
    internal async Task SignOutAsync(CancellationToken cancellationToken) =>
        (await RunAsync(["auth", "logout"], cancellationToken).ConfigureAwait(false)).EnsureSuccess();

    internal async Task<ProtonDriveCommandResult> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await RunProcessAsync(args, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<ProtonDriveCommandResult> RunProcessAsync(string[] args, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(program)!
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Win32Exception)
        {
            throw new IOException("Die Proton Drive CLI konnte nicht gestartet werden.");
        }
        // No command reads input, so the program never waits for a reply that cannot come.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled command ends with its child processes, so no half-done transfer goes on.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        return new ProtonDriveCommandResult(process.ExitCode,
            await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }

    private static string ProgramPath(string root) =>
        Path.Combine(root, FolderName, OperatingSystem.IsWindows() ? "proton-drive.exe" : "proton-drive");
}
