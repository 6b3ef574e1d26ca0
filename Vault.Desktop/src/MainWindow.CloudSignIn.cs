/*
 * Lets the user pick and sign in to a cloud storage provider. A shared item template draws each
 * storage choice as an icon badge beside its name. LoginToCloudAsync branches on the selected
 * provider, runs its browser or CLI sign-in under a three-minute timeout and keeps the resulting
 * session in that provider's field. When asked, it also saves the login for later. It reports the
 * outcome through Status and restores the cancel button and cloud controls on every exit.
 * FocusAccessAsync runs the vault access flow and then moves keyboard focus depending on whether
 * the vault ended up open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vault.Core;
using Microsoft.Identity.Client;
namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The grid has a fixed 27-pixel first column for the icon badge, and the name fills the rest.
    /// Long names are cut with an ellipsis instead of widening the list item.
    /// </summary>
    static readonly FuncDataTemplate<StorageChoice> StorageChoiceTemplate = new((_, _) =>
    {
        var icon = new Image
        {
            Width = 19,
            Height = 19,
            Stretch = Stretch.Uniform,
        };
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(StorageChoice.Name)));
        Grid.SetColumn(name, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("27,*"),
            ColumnSpacing = 10,
            Children =
            {
                new Border
                {
                    // The width and height match the 27-pixel column. Hit testing is off so
                    // pointer clicks on the badge pass through to the list item underneath.
                    Width = 27,
                    Height = 27,
                    CornerRadius = new CornerRadius(6),
                    Background = new ImmutableSolidColorBrush(0xFFF3F6FBu),
                    BorderBrush = new ImmutableSolidColorBrush(0x31657086u),
                    BorderThickness = new Thickness(1),
                    IsHitTestVisible = false,
                    Child = icon,
                },
                name,
            },
        };
    });

    private async Task LoginToCloudAsync()
    {
        // The three-minute limit covers the whole sign-in, including time spent in the browser.
        // The `using` declaration disposes the source only after the finally block has cleared the
        // field, so the field never holds a disposed source.
        using var loginTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        cloudLoginCancellation = loginTimeout;
        CancelCloudLogin.IsVisible = true;
        Status("Schließe die Anmeldung bei " + CloudLoginName + " im Standardbrowser ab …");

        try
        {
            // This starts as true so that branches which skip saving, or a Windows-only option
            // that is off, still report plain success.
            var loginSaved = true;
            // Saving a login is offered only on Windows. Elsewhere the checkbox has no effect on
            // any branch.
            var rememberLogin = CloudRememberLogin.IsChecked == true
                && OperatingSystem.IsWindows();
            if (UsingProtonDrive)
            {
                var client = await ProtonDriveCli.OpenAsync(preferences.RootDirectory, loginTimeout.Token);
                await client.SignInAsync(loginTimeout.Token);
                protonDriveCli = client;
                // Proton Drive records the connection whether or not the remember box is ticked.
                loginSaved = preferences.RememberProtonDriveConnection(true);
            }
            else if (UsingNextcloud)
            {
                var server = NextcloudSession.ParseServer(NextcloudServer.Text);
                nextcloudSession = await NextcloudSession.SignInAsync(server, OpenNextcloudBrowser, loginTimeout.Token);
                // The parsed server is written back as its absolute URI, so the text box shows the
                // normalized address. The server itself is remembered even when the login is not.
                NextcloudServer.Text = server.AbsoluteUri;
                preferences.RememberNextcloudServer(server);
                if (rememberLogin)
                    loginSaved = SaveCloudLogin(
                        StorageChoice.Nextcloud,
                        "",
                        nextcloudSession.ExportRememberedLogin()) != null;

            }
            else if (UsingGoogleDrive)
            {
                // Throws ArgumentException if no Google Drive registration exists. That exception
                // is not caught here, so it reaches the caller.
                var registration = preferences.GetGoogleDriveRegistration()
                    ?? throw new ArgumentException(
                        "Für diese Ausgabe fehlt die Google-Drive-App-Registrierung.");
                googleDriveSession = await BrowserOAuthSession.SignInAsync(registration.Registration, loginTimeout.Token);
                if (rememberLogin)
                    loginSaved = RememberBrowserLogin(
                        StorageChoice.GoogleDriveDirect,
                        registration.Registration,
                        googleDriveSession);

            }
            else if (UsingDropbox)
            {
                var registration = DropboxSession.Registration(cloudSettings.DropboxAppKey);
                dropboxSession = await BrowserOAuthSession.SignInAsync(registration, loginTimeout.Token);
                if (rememberLogin)
                    loginSaved = RememberBrowserLogin(
                        StorageChoice.DropboxDirect,
                        registration,
                        dropboxSession);

            }
            else if (UsingRegisteredCloud)
            {
                var storage = CurrentStorage;
                var registration = preferences.GetBrowserRegistration(storage)
                    ?? throw new ArgumentException(
                        "Für " + storage.Name + " fehlt die lokale App-Registrierung.");
                var session = await BrowserOAuthSession.SignInAsync(registration, loginTimeout.Token);
                // A session is stored per storage choice, so signing in to one registered cloud
                // leaves the others' sessions in place.
                registeredCloudSessions[storage] = session;
                if (rememberLogin)
                    loginSaved = RememberBrowserLogin(storage, registration, session);

            }
            else
            {
                oneDriveSession = await OneDriveSession.SignInAsync(
                    cloudSettings.OneDriveClientId,
                    loginTimeout.Token);
                if (rememberLogin)
                {
                    var cache = SaveCloudLogin(
                        StorageChoice.OneDriveDirect,
                        cloudSettings.OneDriveClientId.ToString(),
                        oneDriveSession.ExportRememberedLogin());
                    // A null cache means saving failed. In that case no cache-change callback is
                    // registered.
                    loginSaved = cache != null;
                    // Persist refreshed tokens later under the same key.
                    if (cache != null)
                        oneDriveSession.OnCacheChanged(data => cache.Save(data, true));
                }

            }

            // A failed save is reported with the second argument set to true, even though the
            // connection itself succeeded.
            if (!loginSaved)
                Status(
                    "Mit " + CloudName + " verbunden. Die Anmeldung konnte nicht dauerhaft gespeichert werden.",
                    true);
            else
                Status("Mit " + CloudName + " verbunden.");
        }
        catch (OperationCanceledException) when (loginTimeout.IsCancellationRequested)
        {
            // The `when` filter handles only cancellations of this login's own token. Other
            // cancellation exceptions propagate unchanged.
            Status("Anmeldung bei " + CloudLoginName + " abgebrochen oder Zeitlimit erreicht.");
        }
        catch (MsalException error)
        {
            // A timeout, or either of the two cancel/deny error codes, counts as an abort. Every
            // other MSAL error is reported as a failure.
            Status(loginTimeout.IsCancellationRequested
                || error.ErrorCode == "authentication_canceled"
                || error.ErrorCode == "access_denied"
                ? "Microsoft-Anmeldung abgebrochen."
                : "Microsoft-Anmeldung fehlgeschlagen. Prüfe die Meldung im Browser und versuche es erneut.", true);
        }
        finally
        {
            // Clearing the field first means nothing can try to cancel a login that is finishing.
            cloudLoginCancellation = null;
            CancelCloudLogin.IsVisible = false;
            UpdateCloudControls();
        }
    }

    internal async Task FocusAccessAsync(bool useHello, DesktopPreferences.AutoOpenVault autoOpen)
    {
        // Does nothing while a startup update is pending or while a dialog is open.
        if (startupUpdatePending || dialog != null) return;
        await RunAsync(() => AccessAsync(useHello, autoOpen));
        // A null cipher means the vault is still locked, so focus returns to the password box.
        // Otherwise focus goes to the category list, or to the expand button if the pane is
        // hidden.
        if (cipher == null)
            MasterPassword.Focus();
        else
            (CategoryPane.IsVisible ? (Control)CategoryList : ExpandCategories).Focus();
    }
}
