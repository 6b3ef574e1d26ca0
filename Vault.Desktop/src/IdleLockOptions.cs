namespace Vault.Desktop;

/// <summary>
/// Startup options for the desktop shell's idle auto-lock.
/// </summary>
/// <param name="Enabled"><c>true</c> to arm auto-lock at startup; the default is off.</param>
/// <param name="Minutes">The idle threshold in minutes, expected within <see cref="MinMinutes"/>..<see cref="MaxMinutes"/>.</param>
internal sealed record IdleLockOptions(bool Enabled = false, int Minutes = IdleLockOptions.DefaultMinutes)
{
    internal const int MinMinutes = 1;
    /// <summary>
    /// 1440 minutes equals 24 hours, the longest intended idle window.
    /// </summary>
    internal const int MaxMinutes = 1440;
    /// <summary>
    /// Constructor default, so new IdleLockOptions() yields a 10-minute Delay with auto-lock off.
    /// </summary>
    internal const int DefaultMinutes = 10;

    /// <summary>The idle window.</summary>
    internal TimeSpan Delay => TimeSpan.FromMinutes(Minutes);
}
