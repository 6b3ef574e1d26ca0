namespace Vault.Core;

/// <summary>
/// Monotonic, process-local throttling for master password attempts. Nothing here is persisted, because the
/// vault itself provides the durable offline guessing barrier; the process boundary is outside the vault.
/// </summary>
public sealed class UnlockBackoff(TimeProvider? timeProvider = null) {
    private readonly TimeProvider time = timeProvider ?? TimeProvider.System;

    private int failures;
    private long failedAt;

    public TimeSpan Remaining {
        get {
            if (failures == 0) {
                return TimeSpan.Zero;
            }

            // The wait is 1, 2, 4, 8 or 16 seconds after successive failures, then 30 from the
            // sixth on, timed from the latest failure.
            var remaining = TimeSpan.FromSeconds(Math.Min(1 << (failures - 1), 30)) - time.GetElapsedTime(failedAt);
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public void Fail() {
        // Capping the count keeps the shift small.
        failures = Math.Min(failures + 1, 6);
        failedAt = time.GetTimestamp();
    }

    public void Reset() => failures = 0;
}
