/*
 * Distinguishes the program's two editions, installed and portable.
 */
namespace Vault.Desktop;

internal enum UpdateEdition
{
    Installed,
    Portable,
}
