namespace Vault.Desktop;

/// <summary>
/// The user's preference for clearing the system clipboard after a copy.
/// An immutable value snapshotted when the copy is scheduled, so a later change
/// of the preference cannot rewrite a pending clearing retroactively. Lives in
/// Desktop (not Core) because it exists only to serve the clipboard.
/// </summary>
/// <remarks>
/// Each clearing is its own choice, not derived from the other. <c>Timed</c> false means
/// no automatic clearing; <c>OnExit</c> false means no clearing when the app
/// stops.
/// </remarks>
internal sealed record ClipboardOptions(bool Timed = true, decimal Minutes = ClipboardOptions.DefaultMinutes, bool OnExit = true)
{
    internal const decimal DefaultMinutes = 3m;
    internal const decimal MinMinutes = 1m;
    /// <summary>
    /// 1440 minutes, one day.
    /// </summary>
    internal const decimal MaxMinutes = 24m * 60m;

    /// <summary>
    /// Rounds up before clamping, so any fraction becomes a whole minute: 2.1 gives 3, 0.2 gives 1,
    /// and 2000 gives 1440.
    /// </summary>
    internal static decimal WholeMinutes(decimal value) => Math.Clamp(decimal.Ceiling(value), MinMinutes, MaxMinutes);

    /// <summary>
    /// Uses Minutes as stored; WholeMinutes is not applied here.
    /// </summary>
    internal TimeSpan Delay => TimeSpan.FromMinutes((double)Minutes);
}
