/*
 * Handles the session around an open vault: saving, changing credentials, the idle-lock and
 * clipboard timer, the browser-fill listener, closing the window, and the cloud connection
 * controls. Vault work goes through RunAsync, which sets the busy flag and turns expected failures
 * into status-line messages; Tick, CopyTextAsync and VerifyClosing back off while that flag is
 * set. Saves capture cipher, store and revision, encrypt on the thread pool, try a backup, then
 * write against the expected revision, so a concurrent change raises VaultConflictException.
 * Revision, lastEncrypted and data are replaced only after a successful write. The
 * clipboardOperations semaphore serializes copying, clearing, the timer check and cleanup on exit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Vault.Core;
using TextWrapping = Avalonia.Media.TextWrapping;

namespace Vault.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The category is looked up again by the current category's Id, so a category no longer in
    /// data.Categories is ignored.
    /// </summary>
    private async void RemoveCategoryClicked(object? sender, RoutedEventArgs e)
    {
        if (data.Categories.FirstOrDefault(category => category.Id == CurrentCategory.Id) is { } category)
        {
            await RemoveCategoryAsync(category);
        }
    }

    private async Task RemoveCategoryAsync(Category category)
    {
        // Short-circuit order means the confirmation dialog appears only when every other check
        // passes; a null answer means the user cancelled.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry() || !data.Categories.Contains(category) ||
            await AskAsync("Kategorie löschen", "Die Einträge bleiben im Tresor und sind danach unter „Ohne Kategorie“ zu finden.",
                "Löschen") is null)
        {
            return;
        }

        // RunAsync reports storage and input failures in the status line instead of letting them
        // escape this async void chain.
        await RunAsync(() => DeleteCategoryAsync(category));
    }

    /// <summary>
    /// Throws instead of reporting, so callers decide how failures are shown; the IOException here
    /// counts as an expected storage error when run inside RunAsync.
    /// </summary>
    private async Task SaveAsync(VaultData updated)
    {
        // Locals keep the same cipher and store across the awaits below, even if a lock clears the
        // fields meanwhile.
        var unlocked = cipher;
        var target = store;
        if (unlocked is null || target is null || revision is null)
        {
            throw new IOException("Dieser Tresor ist schreibgeschützt.");
        }

        Status("Tresor wird gespeichert …", false);
        // Pruning happens before encryption, and the pruned copy is the one stored in data, so
        // memory and file agree.
        updated = updated.PruneAttachments();
        var encrypted = await Task.Run(() => unlocked.Encrypt(updated, activeKeyFilePath));
        // The backup is attempted before the write; its failure does not stop the save and only
        // changes the final message.
        var backupCreated = await TryBackupAsync();
        string nextRevision;
        try
        {
            // On a conflict the dialog is shown and the exception rethrown, so revision,
            // lastEncrypted and data keep their previous values.
            nextRevision = await target.WriteAsync(encrypted, revision);
        }
        catch (VaultConflictException)
        {
            await ShowSaveConflictAsync();
            throw;
        }
        revision = nextRevision;
        lastEncrypted = encrypted;
        data = updated;
        // A failed backup overrides the other messages and marks the line as an error; otherwise
        // Writable decides whether a note about a missing valid file version is added.
        Status(
            backupCreated ? Writable ? "Tresor gespeichert." : "Tresor gespeichert. Für weitere Änderungen fehlt eine gültige Dateiversion." :
                "Tresor gespeichert. Die automatische Sicherung konnte nicht erstellt werden.",
            !backupCreated);
    }

    /// <summary>
    /// Fixed width, height from content, centred on the owner window.
    /// </summary>
    private static Window CreateDialog(string title) => new()
    {
        Title = title,
        Width = 430,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };

    /// <summary>
    /// Cancel comes before confirm, both aligned to the right.
    /// </summary>
    private static StackPanel DialogButtons(Button cancel, Button confirm) => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 8,
        Children = { cancel, confirm }
    };

    /// <summary>
    /// The timestamp is what Tick measures idle time from.
    /// </summary>
    private void MarkActive() => activeAt = Stopwatch.GetTimestamp();

    /// <summary>
    /// Skipped while busy or closing, so a lock or clipboard clear never interleaves with running
    /// work or the close sequence.
    /// </summary>
    private async void Tick(object? sender, EventArgs e)
    {
        if (busy || closePending)
        {
            return;
        }

        ApplyPendingLaunchFile();
        // Locks only an unlocked vault; with a delay of five minutes and the last activity five
        // minutes ago, the vault locks and the clipboard check waits for the next tick.
        if (cipher is not null && idleLockOptions.Enabled &&
            Stopwatch.GetElapsedTime(activeAt) >= idleLockOptions.Delay)
        {
            await LockAsync("Tresor wegen Inaktivität gesperrt. Entsperre ihn erneut, um weiterzuarbeiten.");
            return;
        }

        // A count of zero means a copy or clear holds the semaphore; the tick skips rather than
        // waits and checks again next time.
        if (!clipboardOptions.Timed || clipboardOperations.CurrentCount == 0)
        {
            return;
        }

        var copy = clipboardCopy;
        // With a delay of 30 seconds, a copy made at T is cleared by the first tick at T+30s or
        // later.
        if (copy is not null && Stopwatch.GetElapsedTime(copy.CopiedAt) >= clipboardOptions.Delay)
        {
            await ClearClipboardAsync();
        }
    }

    /// <summary>
    /// Locking needs an idle window with no dialog, and the entry draft saved or discarded first.
    /// </summary>
    private async void LockClicked(object? sender, RoutedEventArgs e)
    {
        if (!busy && dialog is null && await ResolveEntryDraftAsync())
        {
            await LockAsync("Tresor geschlossen.");
        }
    }

    /// <summary>
    /// The tooltip repeats the message so text cut off in the status line can still be read.
    /// </summary>
    private void Status(string message, bool error = false)
    {
        StatusLine.Text = message;
        StatusLine.Classes.Set("error", error);
        ToolTip.SetTip(StatusLine, message);
    }

    /// <summary>
    /// Work is dropped, not queued, while another run is active. Exceptions that match none of the
    /// filters propagate after busy is reset in finally.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        if (busy)
        {
            return;
        }

        busy = true;
        try
        {
            await work();
        }
        catch (VaultAuthenticationException error)
        {
            Status(error.Message, true);
        }
        catch (Exception error) when (IsUserCancelledCloudAccess(error))
        {
            Status(CloudAccessCanceledMessage, false);
        }
        catch (Exception error) when (IsExpectedStorageError(error) || IsClipboardError(error))
        {
            Status(error.Message, true);
        }
        catch (OperationCanceledException)
        {
            Status("Der Vorgang wurde abgebrochen.", true);
        }
        finally
        {
            busy = false;
            // Work that changed the vault refreshed the menus while busy still disabled them.
            UpdateMenuState();
        }
    }

    private const string CloudAccessCanceledMessage = "Der Cloud-Zugriff wurde abgebrochen.";

    /// <summary>
    /// The same codes LoginToCloudAsync treats as a cancelled Microsoft sign-in.
    /// </summary>
    private static bool IsUserCancelledCloudAccess(Exception error) =>
        error is Microsoft.Identity.Client.MsalException { ErrorCode: "authentication_canceled" or "access_denied" };

    /// <summary>
    /// Failures of storage, network, format and input checks; their messages are meant for the user.
    /// </summary>
    private static bool IsExpectedStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or InvalidDataException
            or NotSupportedException or System.Net.Http.HttpRequestException;

    /// <summary>
    /// The failures CopyTextAsync reports for the clipboard.
    /// </summary>
    private static bool IsClipboardError(Exception error) =>
        error is ExternalException or InvalidOperationException or UnauthorizedAccessException;

    /// <summary>
    /// Runs only on Windows, with the browser option on and the vault unlocked; otherwise any
    /// listener is stopped. An existing listener is kept, so repeated calls start no second one.
    /// </summary>
    private void UpdateBrowserListener()
    {
        if (!OperatingSystem.IsWindows() || !browserEnabled || cipher is null)
        {
            StopBrowserListener();
            return;
        }

        if (browserListener is not null)
        {
            return;
        }

        browserListener = new CancellationTokenSource();
        // The listening task is not awaited here; it is stopped through the token in
        // StopBrowserListener.
        BrowserMessaging.ListenAsync(DispatchBrowserApprovalAsync, browserListener.Token);
    }

    /// <summary>
    /// The field is cleared before cancelling, so a second call finds null and returns, and
    /// UpdateBrowserListener can start a new listener.
    /// </summary>
    private void StopBrowserListener()
    {
        var listener = browserListener;
        if (listener is null)
        {
            return;
        }

        browserListener = null;
        listener.Cancel();
        listener.Dispose();
    }

    /// <summary>
    /// Runs ConfirmBrowserFillAsync on the UI thread and hands its reply back to the listener.
    /// </summary>
    private async Task<BrowserMessaging.Reply> DispatchBrowserApprovalAsync(
        string origin, CancellationToken cancellationToken) =>
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => ConfirmBrowserFillAsync(origin, cancellationToken));

    private async void ChangePasswordClicked(object? sender, RoutedEventArgs e) =>
        await UpdateVaultCredentialsAsync(addKeyFile: false);

    private async void AddKeyFileClicked(object? sender, RoutedEventArgs e) =>
        await UpdateVaultCredentialsAsync(addKeyFile: true);

    /// <summary>
    /// Returns silently unless the vault is open, writable and has a store, revision and last saved
    /// bytes; savedBytes is the file content that is re-encrypted.
    /// </summary>
    private async Task UpdateVaultCredentialsAsync(bool addKeyFile)
    {
        if (!CanOpenVaultTool || !Writable || cipher is not { } currentCipher ||
            store is not { } target || revision is not { } expectedRevision || lastEncrypted is not { } savedBytes)
        {
            return;
        }
        // A vault that already needs a key file cannot be given another one; only the password
        // change path stays open.
        var keyFileRequired = VaultCipher.RequiresKeyFile(savedBytes);
        if (addKeyFile && keyFileRequired)
        {
            return;
        }

        // Hello enrollment is checked before the prompt, so removal later depends on the state at
        // the start.
        var helloConfigured = HelloEnrollment(target) is not null;
        var change = await PromptCredentialChangeAsync(addKeyFile, keyFileRequired, helloConfigured);
        // The prompt awaits the user; if the vault was locked or reopened meanwhile, cipher is no
        // longer the same object and the change is dropped.
        if (change is null || !ReferenceEquals(cipher, currentCipher))
        {
            return;
        }
        // A new key file is written where the user chooses.
        // With no new key file chosen, the current one stays part of the credentials.
        var newKeyPath = addKeyFile ? await PickAsync(KeyFileType, "tresor.pvkey", true) : activeKeyFilePath;
        // The picker awaits the user too; a vault locked meanwhile drops the change.
        if (addKeyFile && newKeyPath is null || !ReferenceEquals(cipher, currentCipher))
        {
            return;
        }

        await RunAsync(async () =>
        {
            if (addKeyFile)
            {
                // The key file is created before re-encryption, so a wrong password below must
                // delete it again.
                await KeyFile.CreateAsync(newKeyPath!);
            }
            // An empty array stands for no key file in use.
            byte[] keyFile = newKeyPath is null ? [] : await KeyFile.ReadAsync(newKeyPath);
            Status("Tresor wird gespeichert …", false);
            (VaultCipher Cipher, byte[] Payload, string BackupIdentity) changed;
            try
            {
                // Key derivation runs on the thread pool. AddKeyFile re-encrypts with the current
                // password; ChangePassword uses the new one.
                changed = await Task.Run(() => addKeyFile
                    ? VaultCipher.AddKeyFile(savedBytes, change.Current, keyFile, newKeyPath!)
                    : VaultCipher.ChangePassword(savedBytes, change.Current, change.New, keyFile, newKeyPath));
            }
            catch (CryptographicException)
            {
                // A wrong current password fails the decryption; the key file made for it goes again.
                if (addKeyFile) File.Delete(newKeyPath!);
                // Reported as an authentication error, which RunAsync shows in the status line.
                throw new VaultAuthenticationException("Das bisherige Masterpasswort ist falsch.");
            }
            var (replacement, encrypted, identity) = changed;
            var backupCreated = await TryBackupAsync();
            string nextRevision;
            try
            {
                nextRevision = await target.WriteAsync(encrypted, expectedRevision);
            }
            catch (Exception error)
            {
                // On any write failure the new cipher is disposed and the old cipher, revision and
                // bytes stay in use.
                replacement.Dispose();
                if (error is VaultConflictException) await ShowSaveConflictAsync();
                throw;
            }
            // The swap happens only after a successful write, and the old cipher is disposed only
            // after the new one is in place.
            revision = nextRevision;
            lastEncrypted = encrypted;
            cipher = replacement;
            currentCipher.Dispose();
            // The new backup identity from the re-encryption is stored in data.
            data = data with { OriginalBackupIdentity = identity };
            // The key file is remembered under the new identity, since every change draws a new salt.
            RememberActiveKeyFile(replacement, newKeyPath);
            // Windows Hello and a saved auto-open password hold the old credentials.
            var helloMessage = helloConfigured && OperatingSystem.IsWindows() ? RemoveHelloAfterCredentialChange(target) : null;
            // A Hello removal message replaces the default text, an auto-open note is appended,
            // and a failed backup replaces the whole message.
            var message = helloMessage is null
                ? addKeyFile
                    ? Writable ? "Tresor gespeichert." : "Tresor gespeichert. Für weitere Änderungen fehlt eine gültige Dateiversion."
                    : "Tresor gespeichert. Du kannst das neue Masterpasswort jetzt nutzen."
                : $"Tresor gespeichert. {helloMessage}";
            if (ForgetAutoOpenAfterCredentialChange(target) is { } autoOpenMessage)
            {
                message += " " + autoOpenMessage;
            }
            if (!backupCreated)
            {
                message = "Tresor gespeichert. Die automatische Sicherung konnte nicht erstellt werden.";
            }
            Status(message, !backupCreated);
        });
    }

    /// <summary>
    /// Returns null when valid, otherwise the message for the first rule that fails. Length is
    /// counted in runes, so an emoji counts as one character although it takes two UTF-16 units.
    /// The byte limit is checked in UTF-8, where "ä" is one rune but two bytes.
    /// </summary>
    private static string? ValidateNewMasterPassword(string previous, string replacement, string confirmation)
    {
        // A whitespace-only password gets the same message as a short one.
        if (replacement.EnumerateRunes().Count() < VaultCipher.MinimumPasswordLength || string.IsNullOrWhiteSpace(replacement))
        {
            return $"Das neue Masterpasswort braucht mindestens {VaultCipher.MinimumPasswordLength} Zeichen.";
        }
        if (replacement != confirmation)
        {
            return "Die neuen Masterpasswörter stimmen nicht überein.";
        }
        if (replacement == previous)
        {
            return "Wähle ein anderes Masterpasswort als das bisherige.";
        }
        return System.Text.Encoding.UTF8.GetByteCount(replacement) <= VaultCipher.MaximumPasswordBytes
            ? null
            : "Das neue Masterpasswort ist zu lang.";
    }

    /// <summary>
    /// Adds a label and a row holding the text box and its eye toggle to the panel, and returns the
    /// box so the caller can read its value.
    /// </summary>
    private static TextBox AddMasterPasswordField(Panel fields, string label)
    {
        var labelText = new TextBlock { Text = label, Classes = { "label" } };
        // Undo is off so typed passwords are not kept in an undo history; input is capped at 4096
        // characters.
        var input = new TextBox { IsUndoEnabled = false, MaxLength = 4096 };
        var toggle = new ToggleButton();
        PasswordEye.Connect(input, toggle, label);
        // Screen readers announce the box by its label.
        AutomationProperties.SetLabeledBy(input, labelText);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, Auto"),
            ColumnSpacing = 7,
            Children = { input, toggle }
        };
        Grid.SetColumn(toggle, 1);
        fields.Children.Add(labelText);
        fields.Children.Add(row);
        return input;
    }

    /// <summary>
    /// Removes this vault's Hello enrollment from the preferences and deletes its key, then returns
    /// a message for the status line in both outcomes.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string RemoveHelloAfterCredentialChange(IVaultStore target)
    {
        try
        {
            var removed = preferences.UpdateHelloEnrollment(HelloVaultId(target), null);
            if (removed is not null)
            {
                WindowsHelloVault.TryDelete(removed.KeyId);
            }
            return "Windows Hello kann beim nächsten Öffnen des Tresors erneut eingerichtet werden.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "Die alte Windows-Hello-Einrichtung konnte nicht entfernt werden. Entferne sie in den Einstellungen, bevor du Windows Hello erneut einrichtest.";
        }
    }

    private void CopyFromTextBox(object? sender, RoutedEventArgs e)
    {
        // A PasswordChar of '\0' means an unmasked box; masked boxes and empty selections are left
        // to default handling.
        if (e.Source is TextBox { PasswordChar: '\0', SelectedText: { Length: > 0 } text })
        {
            e.Handled = true;
            // Not awaited; CopyTextAsync reports its own clipboard failures.
            _ = CopyTextAsync(text);
        }
    }

    /// <summary>
    /// Returns false when busy, closing, without a clipboard or on failure. closePending is checked
    /// again after the wait, since closing may have begun while this call waited.
    /// </summary>
    private async Task<bool> CopyTextAsync(string text, Guid? entryId = null)
    {
        if (busy || closePending || Clipboard is not { } clipboard)
        {
            return false;
        }

        await clipboardOperations.WaitAsync();
        try
        {
            if (closePending)
            {
                return false;
            }
            await clipboard.SetTextAsync(text);
            // Text and time are stored so Tick can time the clear and ClearClipboardAsync can
            // check the content is unchanged.
            clipboardCopy = new ClipboardCopy(text, Stopwatch.GetTimestamp());
            var usedEntryId = entryId ?? CurrentEntry?.Id;
            // Use is recorded only for an unlocked vault without unsaved edits; without an
            // explicit id the current entry is used.
            if (cipher is not null && !HasUnsavedEntry() && usedEntryId is { } id)
            {
                RecordEntryUse(id);
            }
            if (clipboardOptions.Timed)
            {
                // "0.##" prints up to two decimals, so 1.5 minutes shows as 1.5 (separator by
                // culture) and 2 as 2.
                Status($"Kopiert. Belrenix leert unveränderten Inhalt nach {clipboardOptions.Minutes:0.##} Min.", false);
            }
            else
            {
                Status("Kopiert.", false);
            }
            return true;
        }
        catch (Exception error) when (error is ExternalException or InvalidOperationException or
            UnauthorizedAccessException)
        {
            Status("Der Inhalt konnte nicht in die Zwischenablage kopiert werden.", true);
            return false;
        }
        finally
        {
            clipboardOperations.Release();
        }
    }

    /// <summary>
    /// The clipboard is emptied only if it still holds the copied text, so anything copied since is
    /// kept. clipboardCopy is cleared before reading, so a failing read is not retried on later
    /// ticks.
    /// </summary>
    private async Task ClearClipboardAsync()
    {
        await clipboardOperations.WaitAsync();
        try
        {
            if (clipboardCopy is not { } copy || Clipboard is not { } clipboard)
            {
                return;
            }

            clipboardCopy = null;
            if (await clipboard.TryGetTextAsync() == copy.Text)
            {
                await clipboard.ClearAsync();
            }
        }
        catch (Exception error) when (error is ExternalException or InvalidOperationException or
            UnauthorizedAccessException)
        {
            Status("Die Zwischenablage konnte nicht geleert werden.", true);
        }
        finally
        {
            clipboardOperations.Release();
        }
    }

    /// <summary>
    /// VerifyClosing checks quitRequested before its first await, so the flag is seen during this
    /// Close call and skips hiding to the tray; finally resets it afterwards.
    /// </summary>
    private void QuitApplication()
    {
        quitRequested = true;
        try
        {
            Close();
        }
        finally
        {
            quitRequested = false;
        }
    }

    /// <summary>
    /// While editing, a missing editedEntry counts as unsaved. The title is compared trimmed, notes
    /// exactly, an unset favourite box as false, and images, files and fields in order.
    /// </summary>
    private bool HasUnsavedEntry()
    {
        if (!editing)
        {
            return false;
        }

        return editedEntry is not { } entry ||
               EntryTitle.Text?.Trim() != entry.Title ||
               EntryNotes.Text != entry.Notes ||
               EntryFavoriteInput.IsChecked == true != entry.IsFavorite ||
               (EntryCategory.SelectedItem as CategoryOption)?.Id != entry.CategoryId ||
               !entry.AttachedImages.SequenceEqual(entryImages.Select(item => item.Id)) ||
               !entry.AttachedFiles.SequenceEqual(entryAttachments.Select(item => item.Id)) ||
               !draftAdditionalFields.AsSpan().SequenceEqual(entry.AdditionalFields.AsSpan()) ||
               !draftRemovedFieldIds.AsSpan().SequenceEqual(entry.RemovedFieldIds.AsSpan()) ||
               !EntryFields.MatchesValues(entry.Fields);
    }

    /// <summary>
    /// Returns true when the caller may go on. After "save" this is true only if the save left no
    /// unsaved changes; any other answer, including closing the dialog, returns false.
    /// </summary>
    private async Task<bool> ResolveEntryDraftAsync()
    {
        if (!HasUnsavedEntry())
        {
            return true;
        }

        var box = UnsavedChangesDialog.Create("Möchtest du die Änderungen an diesem Eintrag speichern?");
        var value = await ShowModalAsync<string>(box);
        switch (value)
        {
            case "discard":
                Status("Änderungen verworfen.", false);
                return true;
            case "save":
                await RunAsync(SaveEntryAsync);
                return !HasUnsavedEntry();
            default:
                return false;
        }
    }

    /// <summary>
    /// The first pass cancels and resolves drafts and cleanup, then calls Close again with closing
    /// set; that second pass only saves the window layout.
    /// </summary>
    private async void VerifyClosing(object? sender, WindowClosingEventArgs e)
    {
        if (closing)
        {
            RememberWindowLayout();
            return;
        }

        // Refused while busy, in a dialog or already closing; a pending update is discarded unless
        // a close sequence is running, whose finally does that.
        if (busy || closePending || dialog is not null)
        {
            e.Cancel = true;
            if (!closePending)
            {
                DiscardPendingUpdate();
            }
            return;
        }
        // Hides to the tray only for a user close without quit or pending update, with a visible
        // tray icon and the preference set; minimizing is posted to run after the event.
        if (!quitRequested && pendingUpdate is null && e.CloseReason == WindowCloseReason.WindowClosing &&
            trayIcon?.IsVisible == true && preferences.HideOnClose())
        {
            e.Cancel = true;
            RememberWindowLayout();
            Avalonia.Threading.Dispatcher.UIThread.Post(() => WindowState = WindowState.Minimized);
            return;
        }

        // && binds tighter than ||. Cleanup is needed when clear-on-exit is on and a copy is
        // tracked or a clipboard operation is running, or a Nextcloud session exists without a
        // saved login.
        var needsCleanup = clipboardOptions.OnExit && (clipboardCopy is not null || clipboardOperations.CurrentCount == 0) ||
            nextcloudSession is not null && !HasSavedLogin(StorageChoice.Nextcloud);
        if (!needsCleanup && !HasUnsavedEntry() && templateEditor?.IsDirty != true)
        {
            RememberWindowLayout();
            // The window closes only if LaunchPendingUpdate returns true.
            e.Cancel = !LaunchPendingUpdate();
            return;
        }

        e.Cancel = true;
        // closePending keeps Tick, copies and new close requests away until finally resets it.
        closePending = true;
        try
        {
            // Awaiting an empty background-priority job lets this closing event return and pending
            // UI work run before any dialog opens.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            if (templateEditor is not null && !await templateEditor.ResolveDraftAsync())
            {
                return;
            }
            if (!await ResolveEntryDraftAsync())
            {
                return;
            }
            if (needsCleanup)
            {
                await RunAsync(async () =>
                {
                    if (clipboardOptions.OnExit)
                    {
                        await ClearClipboardAsync();
                    }
                    if (!HasSavedLogin(StorageChoice.Nextcloud) && nextcloudSession is { } nextcloud)
                    {
                        // The field is cleared before disconnecting, so other code sees no session
                        // while the disconnect runs.
                        nextcloudSession = null;
                        await nextcloud.DisconnectAsync();
                    }
                });
            }

            // If LaunchPendingUpdate returns false, the window stays open.
            if (LaunchPendingUpdate())
            {
                closing = true;
                Close();
            }
        }
        finally
        {
            // Runs on every exit, including early returns when the user kept a draft.
            DiscardPendingUpdate();
            closePending = false;
        }
    }

    private bool UsingOneDrive => CurrentStorage == StorageChoice.OneDriveDirect;

    private bool UsingDropbox => CurrentStorage == StorageChoice.DropboxDirect;

    private bool UsingGoogleDrive => CurrentStorage == StorageChoice.GoogleDriveDirect;

    private bool UsingNextcloud => CurrentStorage == StorageChoice.Nextcloud;

    private bool UsingProtonDrive => CurrentStorage == StorageChoice.ProtonDriveDirect;

    private bool UsingRegisteredCloud => CurrentStorage == StorageChoice.Box ||
        CurrentStorage == StorageChoice.StratoHiDrive;

    private bool UsingDirectCloud => UsingOneDrive || UsingDropbox || UsingGoogleDrive || UsingNextcloud || UsingProtonDrive || UsingRegisteredCloud;

    /// <summary>
    /// Storage types without a field of their own, Box and Strato HiDrive among them, are looked up
    /// in registeredCloudSessions.
    /// </summary>
    private bool CloudConnected => CurrentStorage == StorageChoice.Nextcloud ? nextcloudSession is not null :
        CurrentStorage == StorageChoice.GoogleDriveDirect ? googleDriveSession is not null :
        CurrentStorage == StorageChoice.DropboxDirect ? dropboxSession is not null :
        CurrentStorage == StorageChoice.ProtonDriveDirect ? protonDriveCli is not null :
        CurrentStorage == StorageChoice.OneDriveDirect ? oneDriveSession is not null :
        registeredCloudSessions.ContainsKey(CurrentStorage);

    private string CloudName => CurrentStorage.Name;

    private string CloudLoginName => UsingOneDrive ? "Microsoft" :
        UsingGoogleDrive ? "Google" : CloudName;

    private void UpdateCloudControls()
    {
        CloudFields.IsVisible = UsingDirectCloud;
        NextcloudServer.IsVisible = UsingNextcloud && !CloudConnected;
        // Remembering the login is offered only on Windows, and never for Proton Drive.
        CloudRememberLogin.IsVisible = UsingDirectCloud && !UsingProtonDrive && !CloudConnected &&
            OperatingSystem.IsWindows();
        ConnectCloud.IsVisible = !CloudConnected;
        // Connecting needs the provider's prerequisites: a Google Drive registration, an available
        // Proton Drive CLI, or a browser registration for registered clouds.
        ConnectCloud.IsEnabled = (!UsingGoogleDrive || preferences.GetGoogleDriveRegistration() is not null) &&
            (!UsingProtonDrive || ProtonDriveCli.IsAvailable(preferences.RootDirectory)) &&
            (!UsingRegisteredCloud || preferences.GetBrowserRegistration(CurrentStorage) is not null);
        ConnectCloud.Content = VaultResources.SignInToText(CloudLoginName);
        DisconnectCloud.IsVisible = CloudConnected;
        DisconnectCloud.Content = UsingProtonDrive ? VaultResources.SignOutProtonDriveLabel :
            UsingRegisteredCloud ? VaultResources.DisconnectOAuthLabel :
            VaultResources.DisconnectLabel;
        // The first matching case wins: account name, connected states, missing prerequisites,
        // then provider-specific sign-in hints.
        CloudConnectionLabel.Text = UsingOneDrive && CloudConnected && oneDriveSession?.AccountName is { Length: > 0 } accountName ?
            $"Verbunden als {accountName}" :
            CloudConnected ? HasSavedLogin(CurrentStorage) ? $"Mit {CloudName} verbunden. Anmeldung gespeichert." :
            UsingProtonDrive ? "Mit Proton Drive verbunden. Abmelden beendet auch die Anmeldung in der Proton Drive CLI." :
            $"Mit {CloudName} verbunden." :
            UsingGoogleDrive && !ConnectCloud.IsEnabled ? VaultResources.GoogleDriveNotRegistered :
            UsingRegisteredCloud && !ConnectCloud.IsEnabled ? $"Für {CloudName} fehlt die lokale App-Registrierung." :
            UsingProtonDrive && !ProtonDriveCli.IsSupported ? VaultResources.ProtonDriveUnsupported :
            UsingProtonDrive && !ConnectCloud.IsEnabled ? VaultResources.ProtonDriveCliMissing :
            UsingProtonDrive ? VaultResources.ProtonDriveBrowserSignInText :
            UsingNextcloud ? VaultResources.NextcloudConnectionText : $"Die Anmeldung öffnet {CloudLoginName} im Standardbrowser.";
        // Vault credentials are shown for local storage, or for a cloud once it is connected.
        VaultCredentials.IsVisible = !UsingDirectCloud || CloudConnected;
        AccessButton.IsEnabled = VaultCredentials.IsVisible;
        UpdateHelloControls();
    }

    private void CancelCloudLoginClicked(object? sender, RoutedEventArgs e) =>
        cloudLoginCancellation?.Cancel();

    private static void OpenNextcloudBrowser(Uri login)
    {
        try
        {
            // Shell execution opens the address with the system's default handler; the process
            // handle is disposed right away.
            var startInfo = new ProcessStartInfo(login.AbsoluteUri) { UseShellExecute = true };
            using var process = Process.Start(startInfo);
        }
        catch (Win32Exception error)
        {
            // Wrapped as IOException so RunAsync shows it as a status message.
            throw new IOException("Der Standardbrowser konnte für die Nextcloud-Anmeldung nicht geöffnet werden.", error);
        }
    }
}
