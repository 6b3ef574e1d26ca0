using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Vault.Core;
using Vault.Desktop;
using static Vault.Desktop.BrowserMessaging;

namespace Vault.Tests.Desktop;

/// <summary>The program started by a browser as its native-messaging host, answered by the window.</summary>
public class BrowserHostTests
{
    [AvaloniaFact]
    public async Task HostAsksTheHiddenWindowAndRefusesHttp()
    {
        // Host and window meet on a pipe named after the upper-cased executable path, so the program's
        // launcher is copied beside this test process under its name in lower case. Windows file
        // names ignore case, so there the copy would replace the test process.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "The launcher copy needs case-sensitive file names.");
        var launcher = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(Environment.ProcessPath!).ToLowerInvariant());
        File.Copy(Path.ChangeExtension(typeof(MainWindow).Assembly.Location, null), launcher, true);
        using var h = new WindowHarness();
        new DesktopPreferences(h.Root).SetBrowserEnabled(true);
        var bank = new Entry(Guid.NewGuid(), null, "Bank", "website", ImmutableDictionary<string, string>.Empty
            .Add("url", "https://bank.example/login").Add("username", "anna").Add("password", "geheim"), "");
        WindowMendTests.WriteVault(h.Vault, VaultData.Empty with { Entries = [bank] });
        h.Restart();
        await h.OpenAsync();
        // The window starts this listener on Windows only.
        using var stopping = new CancellationTokenSource();
        var listening = ListenAsync((origin, token) =>
            Dispatcher.UIThread.InvokeAsync(() => h.Window.ConfirmBrowserFillAsync(origin, token)), stopping.Token);
        try
        {
            h.Window.Hide(); // as the tray hides it
            var reply = Host(launcher, "https://bank.example");
            await h.Owned();
            Assert.True(h.Window.IsVisible);
            await h.Press("Ausfüllen erlauben", () => reply.IsCompleted);
            Assert.Equal(new Reply("ok", "https://bank.example", "anna", "geheim"), await reply);
            Assert.Equal(new Reply("invalid"), await Host(launcher, "http://bank.example"));
        }
        finally
        {
            File.Delete(launcher);
            stopping.Cancel();
            await listening;
        }
    }

    /// <summary>Starts the program as a browser does, with the extension origin first, and sends one framed request.</summary>
    private static async Task<Reply> Host(string launcher, string origin)
    {
        using var host = Process.Start(new ProcessStartInfo(launcher, [ExtensionOrigin])
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        var request = JsonSerializer.SerializeToUtf8Bytes(new { origin });
        var frame = new byte[4 + request.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, request.Length);
        request.CopyTo(frame, 4);
        await host.StandardInput.BaseStream.WriteAsync(frame);
        await host.StandardInput.BaseStream.FlushAsync();
        var stdout = host.StandardOutput.BaseStream;
        var header = new byte[4];
        await stdout.ReadExactlyAsync(header);
        var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stdout.ReadExactlyAsync(reply);
        await host.WaitForExitAsync();
        return JsonSerializer.Deserialize<Reply>(reply, JsonSerializerOptions.Web)!;
    }
}
