/*
 * Carries the chosen format and which content an export includes.
 */
namespace Vault.Desktop
{
    internal sealed record EntryExportOptions(
        EntryExportFormat Format,
        bool UseCurrentView,
        bool IncludeSecrets,
        bool IncludeNotes);
}
