/*
 * One method puts a service name into the sign-in label. The remaining constants are fixed button
 * labels and notices for services that are unregistered, unsupported or missing.
 */
namespace Vault.Desktop;

/// <summary>
/// The texts of the cloud sign-in area on the access page.
/// </summary>
internal static class VaultResources
{
    /// <summary>
    /// The service name is inserted unchanged: "Proton Drive" gives "Bei Proton Drive anmelden".
    /// </summary>
    internal static string SignInToText(string service) => $"Bei {service} anmelden";

    internal const string SignOutProtonDriveLabel = "Von Proton Drive CLI abmelden";
    internal const string DisconnectOAuthLabel = "Abmelden";
    internal const string DisconnectLabel = "Verbindung trennen";
    internal const string GoogleDriveNotRegistered = "Für diese Ausgabe fehlt die Google-Drive-App-Registrierung.";
    internal const string ProtonDriveUnsupported = "Proton Drive wird auf diesem System nicht unterstützt.";
    /// <summary>
    /// Close to the message ProtonDriveCli.OpenAsync throws when its program is missing, but a
    /// separate text.
    /// </summary>
    internal const string ProtonDriveCliMissing = "Die passende Proton Drive CLI fehlt im Unterordner ProtonDrive.";
    internal const string ProtonDriveBrowserSignInText = "Die Proton Drive CLI öffnet die Anmeldung im Browser.";
    internal const string NextcloudConnectionText = "Gib die HTTPS-Adresse deiner Nextcloud ein und bestätige den Zugriff im Browser.";
}
