/*
 * Declares the help topics as an internal enum.
 */
namespace Vault.Desktop;

internal enum HelpTopic
{
    /// <summary>
    /// Values count from zero in declaration order, so inserting members renumbers later ones.
    /// </summary>
    CreateVault, OpenVault, Troubleshooting,
    Entries, Attachments, Passwords, PasswordGenerator, Favorites, Templates,
    Cloud, Settings, Portable, Updates, Backups, ImportExport, Browser,
}
