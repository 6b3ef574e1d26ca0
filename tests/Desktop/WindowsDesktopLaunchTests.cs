/*
 * Checks that a second start hands its file path to a running listener, and that sending fails
 * once the listener has stopped.
 */
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class WindowsDesktopLaunchTests
{
    [Fact]
    public async Task ASecondStartHandsItsFileToTheListener()
    {
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        // RunContinuationsAsynchronously keeps the await below from resuming inside the listener's
        // callback.
        var received = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var listening = WindowsDesktopLaunch.ListenAsync(file => received.TrySetResult(file), stopping.Token);

        Assert.True(WindowsDesktopLaunch.TrySend(@"C:\Tresore\Privat.pvault"));
        Assert.Equal(@"C:\Tresore\Privat.pvault", await received.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));

        // Cancelling ends ListenAsync, which is awaited before the last send so nothing is
        // listening then.
        stopping.Cancel();
        await listening;
        // With nobody listening, the start goes on by itself.
        Assert.False(WindowsDesktopLaunch.TrySend(null));
    }
}
