/*
 * Connects the main window to the operating system. It places the template editor over the locked
 * or unlocked view, runs the Windows notification-area icon and its menu, and handles the update
 * check and hand-off. It also opens web links in a preferred or default browser and handles
 * Windows Hello enrollment and unlock for a vault. Most paths depend on cipher, which is non-null
 * while a vault is unlocked, and on the nullable fields templateEditor, trayIcon and
 * pendingUpdate. An update chosen in the update window is stored in pendingUpdate before the
 * window closes, and LaunchPendingUpdate or DiscardPendingUpdate each clear it when they consume
 * it.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MicrosoftWin32 = Microsoft.Win32;
using SkiaSharp;
using Vault.Core;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Moves the one templateEditor instance between two hosts: the main host while unlocked, the
    /// locked host otherwise. The host not chosen is emptied before the other is filled, so the
    /// control never has two parents at once.
    /// </summary>
    private void PlaceTemplateEditor()
    {
        var templateEditorOpen = templateEditor is not null;
        var unlocked = cipher is not null;
        if (unlocked)
        {
            LockedTemplateEditorHost.Child = null;
            TemplateEditorHost.Content = templateEditor;
        }
        else
        {
            TemplateEditorHost.Content = null;
            LockedTemplateEditorHost.Child = templateEditor;
        }
        // With the editor open, it replaces the entry content in the host matching the lock state.
        // With it closed, the access page shows only while locked. The category and entry panes
        // stay disabled while the editor is open.
        EntryContent.IsVisible = !templateEditorOpen;
        TemplateEditorHost.IsVisible = templateEditorOpen && unlocked;
        LockedTemplateEditorHost.IsVisible = templateEditorOpen && !unlocked;
        AccessPage.IsVisible = !templateEditorOpen && !unlocked;
        CategoryPane.IsEnabled = EntriesPane.IsEnabled = ExpandCategories.IsEnabled = !templateEditorOpen;
        // The favorite board is hidden only when the editor is shown over an unlocked vault.
        if (templateEditorOpen && unlocked)
        {
            ShowFavoriteBoard(false);
        }
    }

    /// <summary>
    /// The field is cleared before PlaceTemplateEditor so it restores the normal view. When
    /// unlocked, the current entry is shown again; when locked, the menu state, any pending launch
    /// file and focus on the master password are restored instead.
    /// </summary>
    private void CloseTemplateEditor()
    {
        templateEditor = null;
        PlaceTemplateEditor();
        if (cipher is not null)
        {
            ShowEntry(CurrentEntry);
            return;
        }
        UpdateMenuState();
        ApplyPendingLaunchFile();
        MasterPassword.Focus();
    }

    /// <summary>
    /// Returns null on success, otherwise an error text for the caller: the status line text, or a
    /// fixed message if that is null. saved is set only after every step in the delegate has run.
    /// </summary>
    private async Task<string?> SaveCustomTemplatesAsync(
        System.Collections.Immutable.ImmutableArray<EntryTemplate> templates)
    {
        var saved = false;
        await RunAsync(async () =>
        {
            // The new templates are validated alone and then on a copy of the vault data with them
            // applied. An invalid set therefore stops before the library is written or the data
            // replaced.
            EntryTemplates.ValidateCustom(templates);
            var updated = (portableTemplates with { Templates = templates }).ApplyTo(data);
            updated.Validate();
            portableTemplates = await templateLibrary.SaveAsync(portableTemplates, templates);
            // data is replaced only while a vault is unlocked. Category and entry id are captured
            // first so RefreshLists can restore the selection.
            if (cipher is not null)
            {
                var category = CurrentCategory;
                var entryId = CurrentEntry?.Id;
                data = updated;
                RefreshLists(category, entryId);
            }
            Status("Vorlagenbibliothek gespeichert.");
            saved = true;
        });
        return saved ? null : StatusLine.Text ?? "Die Vorlagen konnten nicht gespeichert werden.";
    }

    /// <summary>
    /// Returns the requested state, or false off Windows, without an application, or when the tray
    /// icon cannot be created. The icon and its handlers are built only on the first successful
    /// enable; later calls just change its visibility.
    /// </summary>
    internal bool SetNotificationArea(bool enabled, IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (!OperatingSystem.IsWindows() || Avalonia.Application.Current is not { } app)
        {
            return false;
        }
        if (enabled && trayIcon is null)
        {
            var open = new NativeMenuItem("Samabhash öffnen");
            var taskbar = new NativeMenuItem("Geöffnetes Fenster in der Taskleiste anzeigen")
            {
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = preferences.ShowOpenWindowInTaskbar()
            };
            var exit = new NativeMenuItem("Beenden");
            open.Click += (_, _) => ShowExistingWindow(desktop);
            taskbar.Click += (_, _) => ToggleOpenWindowInTaskbar(taskbar);
            // Before the window was ever opened, exit shuts down directly. Otherwise an unsaved
            // entry or a dirty template editor first brings the window forward before
            // QuitApplication runs.
            exit.Click += (_, _) =>
            {
                if (!windowOpened)
                {
                    desktop.Shutdown();
                    return;
                }
                if (HasUnsavedEntry() || templateEditor?.IsDirty is true)
                {
                    ShowExistingWindow(desktop);
                }
                QuitApplication();
            };

            var menu = new NativeMenu();
            menu.Items.Add(open);
            menu.Items.Add(taskbar);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(exit);
            trayIcon = new TrayIcon
            {
                ToolTipText = "Samabhash",
                Icon = Icon,
                Menu = menu
            };
            trayIcon.Clicked += (_, _) => ShowExistingWindow(desktop);
            TrayIcon.SetIcons(app, [trayIcon]);
            // A null menu exporter undoes the icon and returns false. trayIcon is left null, so a
            // later call tries again.
            if (trayIcon.NativeMenuExporter is null)
            {
                TrayIcon.SetIcons(app, null);
                trayIcon.Dispose();
                trayIcon = null;
                return false;
            }
            // Minimizing while the icon exists posts a hide to the UI dispatcher instead of hiding
            // inside the property-change notification.
            PropertyChanged += (_, e) =>
            {
                if (e.Property == WindowStateProperty && WindowState == WindowState.Minimized)
                {
                    Dispatcher.UIThread.Post(HideInNotificationArea);
                }
            };
            // Removes and disposes the icon when the window closes.
            Closed += (_, _) =>
            {
                TrayIcon.SetIcons(app, null);
                trayIcon.Dispose();
            };
        }
        if (trayIcon is not null)
        {
            trayIcon.IsVisible = enabled;
        }
        // The taskbar setting is reapplied on every call, since it depends on whether the icon is
        // visible.
        ApplyTrayTaskbarPreference();
        return enabled;
    }

    private void ToggleOpenWindowInTaskbar(NativeMenuItem item)
    {
        var requested = !preferences.ShowOpenWindowInTaskbar();
        var saved = preferences.SetShowOpenWindowInTaskbar(requested);
        // If saving fails, the checkbox shows the old stored value again.
        // ApplyTrayTaskbarPreference rereads the preference in either case.
        item.IsChecked = saved ? requested : !requested;
        ApplyTrayTaskbarPreference();
        if (!saved)
        {
            Status("Die Taskleisteneinstellung konnte nicht gespeichert werden.", true);
        }
    }

    /// <summary>
    /// The window stays in the taskbar unless the tray icon is visible; then the saved preference
    /// decides.
    /// </summary>
    private void ApplyTrayTaskbarPreference() =>
        ShowInTaskbar = trayIcon?.IsVisible != true || preferences.ShowOpenWindowInTaskbar();

    private void HideInNotificationArea()
    {
        // Checked again when the posted call runs. The window hides only if still minimized, with
        // no dialog open and no startup update check pending.
        if (trayIcon?.IsVisible is true && IsVisible && WindowState == WindowState.Minimized
            && dialog is null && !startupUpdatePending)
        {
            Hide();
        }
    }

    internal void ShowExistingWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        desktop.MainWindow = this;
        if (WindowState == WindowState.Minimized)
        {
            // Restores to maximized or normal according to maximizedWindow. An open dialog is then
            // activated in preference to the window.
            WindowState = maximizedWindow ? WindowState.Maximized : WindowState.Normal;
        }
        if (!IsVisible)
        {
            Show();
        }
        (dialog ?? this).Activate();
    }

    private async void UpdatesClicked(object? sender, RoutedEventArgs e)
    {
        if (startupUpdatePending || busy || closePending || dialog is not null ||
            !OperatingSystem.IsWindows())
        {
            return;
        }
        await ShowUpdateWindowAsync();
    }

    private async Task ShowUpdateWindowAsync(bool atStartup = false)
    {
        // AvailableRelease is read back even when the dialog returns no result, so the update
        // indicator follows the latest check.
        var window = new UpdateWindow(preferences, startupUpdate, atStartup);
        var result = await ShowModalAsync<ManagedUpdate>(window, HelpTopic.Updates);
        startupUpdate = window.AvailableRelease;
        UpdateAvailable.IsVisible = startupUpdate is not null;
        if (result is null)
        {
            return;
        }
        // A non-null result is a chosen update: it is kept in pendingUpdate and the window closes.
        pendingUpdate = result;
        Close();
    }

    /// <summary>
    /// The Windows startup check: a release found is offered before any vault opens. Returns false
    /// when an update was chosen and the window closes for it.
    /// </summary>
    private async Task<bool> CheckForUpdatesAtStartupAsync()
    {
        // Runs at most once: the finally block clears the flag and re-enables the menu, access
        // page and keyboard button, whatever the outcome.
        if (!startupUpdatePending) return true;
        try
        {
            using var client = UpdateWindow.CreateClient();
            // Hitting the timeout raises OperationCanceledException, which is caught with the
            // network, parsing and crypto errors, so startup goes on without an offer.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            startupUpdate = await client.CheckAsync(UpdateWindow.Current, timeout.Token);
        }
        catch (Exception error) when (error is System.Net.Http.HttpRequestException or IOException
            or OperationCanceledException or CryptographicException or JsonException or ArgumentException or FormatException
            or InvalidDataException)
        {
            // Without a reachable update server the program starts as usual.
        }
        finally
        {
            startupUpdatePending = false;
            MainMenu.IsEnabled = AccessPage.IsEnabled = HeaderKeyboard.IsEnabled = true;
        }
        UpdateAvailable.IsVisible = startupUpdate is not null;
        if (startupUpdate is not null) await ShowUpdateWindowAsync(atStartup: true);
        // True unless the update window set pendingUpdate, in which case the window is already
        // closing.
        return pendingUpdate is null;
    }

    /// <summary>
    /// Clears pendingUpdate before launching so the same update is not launched twice. Returns true
    /// when nothing is pending or the launch worked; a failure discards the update and shows its
    /// message.
    /// </summary>
    private bool LaunchPendingUpdate()
    {
        var update = pendingUpdate;
        if (update is null)
        {
            return true;
        }
        pendingUpdate = null;
        if (update.TryLaunch(out var failure))
        {
            return true;
        }
        update.Discard();
        Status(failure!, true);
        return false;
    }

    private void DiscardPendingUpdate()
    {
        pendingUpdate?.Discard();
        pendingUpdate = null;
    }

    private void OpenWebLink(Uri address)
    {
        if (cipher is null || busy || !WebLinks.IsSupported(address))
        {
            return;
        }
        var browserId = preferences.GetLinkBrowser();
        if (OperatingSystem.IsWindows())
        {
            // On Windows the browser whose id matches the preference is tried first. If none
            // matches or it fails to open the link, the shell default is used.
            var selected = WindowsBrowserChoice.All.FirstOrDefault(choice => choice.Id == browserId);
            if (selected?.OpenWebLink(address) == true)
            {
                return;
            }
        }
        try
        {
            // Disposing the Process object only releases the handle; the started browser keeps
            // running. The notice appears only when a browser other than "system" was chosen.
            using var systemBrowser = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
            if (browserId != "system")
            {
                Status("Der gewählte Browser ist nicht verfügbar. Der Weblink wurde im Standardbrowser geöffnet.",
                    false);
            }
        }
        catch (Exception error) when (
            error is Win32Exception or InvalidOperationException or IOException or
            UnauthorizedAccessException or System.Security.SecurityException)
        {
            Status("Der Weblink konnte im Browser nicht geöffnet werden.", true);
        }
    }

    /// <summary>
    /// The Hello id is derived from the current storage id and the target's name, and it keys the
    /// stored enrollment.
    /// </summary>
    private string HelloVaultId(IVaultStore target) =>
        WindowsHelloVault.VaultId(CurrentStorage.Id, target.Name);

    private WindowsHelloVault.Enrollment? HelloEnrollment(IVaultStore target) =>
        OperatingSystem.IsWindows() ? preferences.GetHelloEnrollment(HelloVaultId(target)) : null;

    /// <summary>
    /// Any change to the location text resets the enable checkbox; changes before ready are
    /// ignored.
    /// </summary>
    private void HelloLocationChanged(object? sender, TextChangedEventArgs e)
    {
        if (!ready)
        {
            return;
        }
        EnableHelloForVault.IsChecked = false;
        UpdateHelloControls();
    }

    private void UpdateHelloControls()
    {
        // Both controls start hidden, and at most one becomes visible: enable when not enrolled,
        // the unlock button when enrolled and not creating. Errors while building the store from
        // the current input leave both hidden.
        EnableHelloForVault.IsVisible = HelloAccessButton.IsVisible = false;
        if (!OperatingSystem.IsWindows() || !VaultCredentials.IsVisible)
        {
            return;
        }
        try
        {
            var enrolled = HelloEnrollment(MakeStore()) is not null;
            EnableHelloForVault.IsVisible = !enrolled;
            HelloAccessButton.IsVisible = enrolled && !Creating;
        }
        catch (Exception error) when (
            error is ArgumentException or IOException or NotSupportedException)
        {
        }
    }

    private void HelloAccessClicked(object? sender, RoutedEventArgs e) =>
        _ = UnlockAsync(useHello: true);

    /// <summary>
    /// Throws IOException when no enrollment exists. Crypto and platform failures during the Hello
    /// step are turned into an IOException that points to the master password.
    /// </summary>
    private async Task<(VaultCipher Cipher, VaultData Data)> OpenWithWindowsHelloAsync(
        IVaultStore target, byte[] snapshot, byte[]? keyFile)
    {
        if (!OperatingSystem.IsWindows() || HelloEnrollment(target) is not { } enrollment)
        {
            throw new IOException("Windows Hello wurde für diesen Tresor noch nicht eingerichtet.");
        }

        // The snapshot tells whether a key file is needed, and Unlock receives that flag with the
        // key file; a handle of 0 is passed when the window has none.
        var requiresKeyFile = VaultCipher.RequiresKeyFile(snapshot);
        var window = TryGetPlatformHandle()?.Handle ?? 0;
        byte[] unlockKey;
        try
        {
            // The Hello prompt and the decryption both run off the UI thread.
            unlockKey = await Task.Run(() =>
                WindowsHelloVault.Unlock(enrollment, keyFile, requiresKeyFile, window));
        }
        catch (Exception error) when (
            error is CryptographicException or PlatformNotSupportedException)
        {
            throw new IOException(
                "Windows Hello konnte den Tresor nicht entsperren. Verwende dein Masterpasswort.");
        }
        try
        {
            return await Task.Run(() => VaultCipher.OpenWithUnlockKey(snapshot, unlockKey));
        }
        finally
        {
            // The unlock key is zeroed whether opening succeeds or throws.
            CryptographicOperations.ZeroMemory(unlockKey);
        }
    }

    private async Task<string?> RememberWindowsHelloAsync(
        IVaultStore target, VaultCipher opened, byte[]? keyFile)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        var id = HelloVaultId(target);
        // The exported key is zeroed in finally on every path.
        var key = opened.ExportUnlockKey();
        var window = TryGetPlatformHandle()?.Handle ?? 0;
        WindowsHelloVault.Enrollment? enrollment = null;
        try
        {
            enrollment = await Task.Run(() => WindowsHelloVault.Enroll(key, keyFile, window));
            // UpdateHelloEnrollment returns the replaced enrollment, whose Hello key is deleted
            // unless its id is Guid.Empty.
            if (preferences.UpdateHelloEnrollment(id, enrollment) is { KeyId: var oldKeyId } &&
                oldKeyId != Guid.Empty)
            {
                WindowsHelloVault.TryDelete(oldKeyId);
            }
            return null;
        }
        catch (Exception error) when (
            error is CryptographicException or PlatformNotSupportedException or
            IOException or UnauthorizedAccessException)
        {
            // If enrolling succeeded but storing it failed, the new key is deleted so no orphan
            // key remains.
            if (enrollment is not null)
            {
                WindowsHelloVault.TryDelete(enrollment.KeyId);
            }
            // Returns null on success. One specific HResult selects the hint about the account's
            // sign-in options; every other failure gets the generic message.
            return error.HResult == unchecked((int)0x80090016)
                ? "Windows Hello ist für dieses Windows-Konto nicht verfügbar. Prüfe Windows-Einstellungen → Konten → Anmeldeoptionen."
                : "Windows Hello konnte für diesen Tresor nicht eingerichtet werden. Öffne den Tresor weiterhin mit dem Masterpasswort.";
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private async void ForgetHelloClicked(object? sender, RoutedEventArgs e)
    {
        await RunAsync(() =>
        {
            // Removes the stored enrollment first, then deletes the Hello key it held. The status
            // message appears only when an enrollment existed.
            if (OperatingSystem.IsWindows() && store is { } target &&
                HelloEnrollment(target) is not null)
            {
                if (preferences.UpdateHelloEnrollment(HelloVaultId(target), null) is { KeyId: var keyId })
                {
                    WindowsHelloVault.TryDelete(keyId);
                }
                Status("Windows Hello wurde für diesen Tresor entfernt.");
            }
            return Task.CompletedTask;
        });
    }
}
