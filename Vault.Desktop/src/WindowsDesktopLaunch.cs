using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Vault.Desktop;

/// <summary>
/// Hands a second start over to the running window: the second process sends the file it was
/// started with (or nothing) over a named pipe and ends, the running one shows its window and
/// opens the file. The pipe is bound to the executable path like the browser pipe, so copies in
/// different folders stay separate. Only Windows runs this; the pipe itself works everywhere.
/// </summary>
internal static class WindowsDesktopLaunch
{
    private static readonly string PipeName = "de.belrenix.desktop." + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes((Environment.ProcessPath ?? AppContext.BaseDirectory).ToUpperInvariant()))[..12]);

    /// <summary>
    /// Called at start before any window opens. True when a running instance took the file
    /// (null for a plain start), so this process can end.
    /// </summary>
    internal static bool TrySend(string? file)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // A first start waits this long for a listener that is not there.
            pipe.Connect(300);
            pipe.Write(Encoding.UTF8.GetBytes(file ?? ""));
            return true;
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reports each second start to launched: the file it sent, or null when it sent none.
    /// </summary>
    internal static async Task ListenAsync(Action<string?> launched, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(stopping).ConfigureAwait(false);
                // A sender that keeps the pipe open without finishing is dropped after this time.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                using var reader = new StreamReader(server, Encoding.UTF8);
                var file = await reader.ReadToEndAsync(deadline.Token).ConfigureAwait(false);
                launched(file.Length == 0 ? null : file);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                              or OperationCanceledException)
            {
                // The pause after a failure keeps a failing pipe from spinning the loop. It is
                // skipped when shutdown is requested.
                if (!stopping.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromMilliseconds(500), stopping).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
                }
            }
        }
    }
}
