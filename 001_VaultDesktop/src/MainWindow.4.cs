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
    private async void RemoveCategoryClicked(object? sender, RoutedEventArgs e)
    {
        // The category is looked up by id in the current data so an outdated instance is not
        // passed on.
        if (data.Categories.FirstOrDefault(category => category.Id == CurrentCategory.Id) is { } category)
        {
            await RemoveCategoryAsync(category);
        }
    }

    private async Task RemoveCategoryAsync(Category category)
    {
        // Cheap state checks run first; the confirmation dialog is shown only when removal can
        // actually proceed.
        if (!CanChangeEntrySelection || !Writable || HasUnsavedEntry() || !data.Categories.Contains(category) ||
            await AskAsync("Kategorie löschen", "Die Einträge bleiben im Tresor und sind danach unter „Ohne Kategorie“ zu finden.",
                "Löschen") is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var updated = data.RemoveCategory(category.Id);
            await SaveAsync(updated);
            const string Message = "Kategorie gelöscht.";
            RenderVault(updated, Message);
            RenderCategories(updated, CurrentEntry?.Id, true, Message);
            FilterEntries();
            editing = false;
            editedEntry = null;
            SelectEntry(View.Allen);
        });
    }

    private async Task SaveAsync(VaultData updated)
    {
        // cipher and store are copied to locals before any await. A lock that nulls the fields
        // mid-save cannot swap the objects used for encrypting and writing.
        var unlocked = cipher;
        var target = store;
        if (unlocked is null || target is null || revision is null)
        {
            throw new IOException("Dieser Tresor ist schreibgeschützt.");
        }

        Status("Tresor wird gespeichert …", false);
        // The pruned copy is both what gets encrypted and what becomes data, so the in-memory
        // vault matches the bytes written.
        updated = updated.PruneAttachments();
        var encrypted = await Task.Run(() => unlocked.Encrypt(updated, activeKeyFilePath));
        var backupCreated = await TryBackupAsync();
        // The write is checked against the revision last read or written. revision, lastEncrypted
        // and data change only after WriteAsync returns, so a failed write leaves them describing
        // the file still on disk.
        var nextRevision = await target.WriteAsync(encrypted, revision);
        revision = nextRevision;
        lastEncrypted = encrypted;
        data = updated;
        // A failed backup wins over the read-only hint and is the only outcome shown as an error.
        // The vault can become non-writable after a successful save.
        Status(
            backupCreated ? Writable ? "Tresor gespeichert." : "Tresor gespeichert. Für weitere Änderungen fehlt eine gültige Dateiversion." :
                "Tresor gespeichert. Die automatische Sicherung konnte nicht erstellt werden.",
            !backupCreated);
    }

    private static Window CreateDialog(string title) => new()
    {
        Title = title,
        Width = 430,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };

    private static StackPanel DialogButtons(Button cancel, Button confirm) => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 8,
        Children = { cancel, confirm }
    };

    private void MarkActive() => activeAt = Stopwatch.GetTimestamp();

    private async void Tick(object? sender, EventArgs e)
    {
        // Skipped while busy or closing, so an idle lock cannot interrupt a save or the close
        // flow.
        if (busy || closePending)
        {
            return;
        }

        ApplyPendingLaunchFile();
        // Stopwatch timestamps are monotonic, so system clock changes do not trigger or delay the
        // lock.
        if (cipher is not null && idleLockOptions.Enabled &&
            Stopwatch.GetElapsedTime(activeAt) >= idleLockOptions.Delay)
        {
            await LockAsync("Tresor wegen Inaktivität gesperrt. Entsperre ihn erneut, um weiterzuarbeiten.");
            return;
        }

        // Also skipped while a copy or clear holds the semaphore, so the tick does not wait behind
        // it.
        if (!clipboardOptions.Timed || clipboardOperations.CurrentCount == 0)
        {
            return;
        }

        var copy = clipboardCopy;
        if (copy is not null && Stopwatch.GetElapsedTime(copy.CopiedAt) >= clipboardOptions.Delay)
        {
            await ClearClipboardAsync();
        }
    }

    private async void LockClicked(object? sender, RoutedEventArgs e)
    {
        if (!busy && dialog is null && await ResolveEntryDraftAsync())
        {
            await LockAsync("Tresor geschlossen.");
        }
    }

    private void Status(string message, bool error = false)
    {
        StatusLine.Text = message;
        StatusLine.Classes.Set("error", error);
        ToolTip.SetTip(StatusLine, message);
    }

    private async Task ShowSaveConflictAsync()
    {
        var overwrite = FluentButton(VaultResources.SaveOverwriteLabel, Brushes.Danger);
        var reload = FluentButton(VaultResources.SaveReloadLabel, Brushes.Primary);
        var cancel = FluentButton(VaultResources.CancelLabel, Brushes.Panel);
        var box = CreateDialog(VaultResources.SaveConflictTitle);
        box.Content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = VaultResources.SaveConflictMessage,
                    TextWrapping = TextWrapping.Wrap
                },
                DialogButtons(cancel, reload, overwrite)
            }
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                box.Close("cancel");
                e.Handled = true;
            }
        };
        var result = await ShowModalAsync<string>(box, HelpTopic.LocalStorage);
        if (result == "reload")
        {
            await ReloadChangedVaultAsync();
        }
        else if (result == "overwrite")
        {
            await RunAsync(() => SaveAsync(data));
        }
    }

    /// <summary>
    /// Single-flight: a call while busy returns at once without running work or reporting anything.
    /// Only the listed exceptions become status messages; others propagate after busy is reset.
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
            // Listed last so cloud cancellations are first matched by the cloud-access filter
            // above.
            Status("Der Vorgang wurde abgebrochen.", true);
        }
        finally
        {
            busy = false;
        }
    }

    private void UpdateBrowserListener()
    {
        // The listener runs only on Windows, when enabled and while unlocked. A second call while
        // running leaves it alone.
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
        BrowserMessaging.ListenAsync(DispatchBrowserApprovalAsync, browserListener.Token);
    }

    private void StopBrowserListener()
    {
        var listener = browserListener;
        if (listener is null)
        {
            return;
        }

        // The field is cleared before Cancel, so a re-entrant call sees no listener.
        browserListener = null;
        listener.Cancel();
        listener.Dispose();
    }

    /// <summary>
    /// Browser requests arrive off the UI thread; approval runs on the UI thread.
    /// </summary>
    private async Task<BrowserMessaging.Reply> DispatchBrowserApprovalAsync(
        string origin, CancellationToken cancellationToken) =>
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
            () => ApproveBrowserAsync(origin, cancellationToken));

    private async Task<BrowserMessaging.Reply> ApproveBrowserAsync(
        string origin, CancellationToken cancellationToken)
    {
        // Requests are rejected, not queued, while another operation or dialog is active.
        if (busy || dialog is not null)
        {
            return BrowserMessaging.Reject("Belrenix ist mit einem anderen Vorgang beschäftigt.");
        }

        if (cipher is null)
        {
            return BrowserMessaging.Reject("Der Tresor ist gesperrt.");
        }

        var site = BrowserBridge.SiteFromOrigin(origin);
        var value = await data.SearchAsync(BrowserBridge.SearchLabel(site), CancellationToken.None);
        var entries = data.Search(value)
            .Where(entry => BrowserBridge.Matches(entry, site)).ToArray();
        if (entries.Length == 0)
        {
            return BrowserMessaging.Reject("Für diese Website wurde kein Eintrag gefunden.");
        }

        var resumeAutoLock = idleLockOptions.Enabled && !cancellationToken.IsCancellationRequested;
        var owner = StartOwnerManualLock();
        var origins = activationWindows.Count;
        var wasVisible = WindowState != WindowState.Minimized;
        var showOwner = !wasVisible && !Show(WindowState.Maximized);
        if (showOwner)
        {
            StopOwnerManualLock(owner, resumeAutoLock);
            return BrowserMessaging.Reject("Belrenix kann gerade nicht zur Bestätigung angezeigt werden.");
        }

        try
        {
            var choice = new TaskCompletionSource<Entry?>();
            var box = CreateDialog("Browser-Anmeldung bestätigen");
            var selector = new BrowserDialog();

            // The same guard as in AskAsync: Escape, selection and cancellation can all call
            // Finish, and only the first takes effect.
            void Finish(Entry? result)
            {
                if (!choice.TrySetResult(result))
                {
                    return;
                }

                dialog = null;
                box.Close();
            }

            selector.Connect(site, entries, Finish);
            box.Content = selector;
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Finish(null);
                    e.Handled = true;
                }
            };

            dialog = box;
            Entry? result;
            // Cancelling the request closes the dialog through Finish, so an expired request does
            // not leave the window open.
            cancellationToken.Register(() => Finish(null));
            using (var registration = browserDiscovery.Begin())
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, registration.CancellationToken);
                registration.Inventory(entries);
                try
                {
                    box.Show();
                    Activate();
                    result = await choice.Task;
                }
                finally
                {
                    if (ReferenceEquals(dialog, box))
                    {
                        dialog = null;
                    }
                }
            }

            // Checked before the result, so a request cancelled after an entry was picked is still
            // rejected.
            if (cancellationToken.IsCancellationRequested)
            {
                return BrowserMessaging.Reject("Die Bestätigung ist abgelaufen.");
            }
            if (result is null)
            {
                return BrowserMessaging.Reject("Die Browser-Anmeldung wurde abgelehnt.");
            }

            // Only an approved entry records use and is trusted.
            RecordEntryUse(result.Id);
            ChangeSettingsLock(LockAction.None);
            guard.Trust(result.Id);
            return BrowserMessaging.Approve(result);
        }
        finally
        {
            if (!HasLockChanges && activationWindows.Count == origins)
            {
                if (showOwner)
                {
                    Hide();
                }
            }
            StopOwnerManualLock(owner, resumeAutoLock);
        }
    }

    private async void ChangePasswordClicked(object? sender, RoutedEventArgs e) =>
        await UpdateVaultCredentialsAsync(addKeyFile: false);

    private async void AddKeyFileClicked(object? sender, RoutedEventArgs e) =>
        await UpdateVaultCredentialsAsync(addKeyFile: true);

    private async Task UpdateVaultCredentialsAsync(bool addKeyFile)
    {
        if (!CanOpenVaultTool || !Writable || cipher is not { } currentCipher ||
            store is not { } target || revision is not { } expectedRevision || lastEncrypted is not { } savedBytes)
        {
            return;
        }
        // The saved header decides whether a key file is already required; asking to add one again
        // does nothing.
        var keyFileRequired = VaultCipher.ReadHeader(savedBytes);
        if (addKeyFile && keyFileRequired)
        {
            return;
        }

        var helloConfigured = HelloEnrollment(target) is not null;
        var change = await AskForCredentialChangeAsync(addKeyFile, keyFileRequired, helloConfigured);
        // The dialog awaits user input. If the vault was locked or reopened meanwhile, cipher is
        // no longer the captured instance and the change is dropped.
        if (change is null || !ReferenceEquals(cipher, currentCipher))
        {
            return;
        }

        await RunAsync(async () =>
        {
            var previousKeyPath = activeKeyFilePath;
            // With no new key file chosen, the current one stays part of the credentials.
            var newKeyPath = change.KeyFilePath ?? previousKeyPath;
            if (newKeyPath is not null)
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(newKeyPath));
                if (!File.Exists(newKeyPath) || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    throw new IOException("Die neue Schlüsseldatei ist nicht verfügbar.");
                }
            }

            Status("Tresor wird gespeichert …", false);
            var encrypted = await Task.Run(() => currentCipher.Encrypt(data, change.Password, newKeyPath));
            var backupCreated = await TryBackupAsync();
            // Uses the revision captured before the dialog, so a file changed while the dialog was
            // open is not silently overwritten.
            var nextRevision = await target.WriteAsync(encrypted, expectedRevision);
            revision = nextRevision;
            lastEncrypted = encrypted;
            // The remembered key file path for this vault changes only when the key file itself
            // changes.
            if (change.ChangesKeyFile)
            {
                await preferences.RememberVaultOpenAsync(path, newKeyPath);
            }

            // Hello enrollment is removed only when a new key file was chosen and the user did not
            // already ask to remove Hello.
            var helloMessage = change.KeyFilePath is null || change.RemoveHello ? null :
                RemoveHelloAfterCredentialChange(target);
            var message = change.RemoveHello
                ? helloMessage is null
                    ? "Tresor gespeichert. Windows Hello wurde aus dem Gerät entfernt."
                    : $"Tresor gespeichert. Windows Hello wurde aus dem Gerät entfernt. {helloMessage}"
                : helloMessage is null
                ? change.ChangesKeyFile
                    ? Writable ? "Tresor gespeichert." : "Tresor gespeichert. Für weitere Änderungen fehlt eine gültige Dateiversion."
                    : "Tresor gespeichert. Du kannst das neue Masterpasswort jetzt nutzen."
                : $"Tresor gespeichert. {helloMessage}";
            if (!backupCreated)
            {
                message = backupCreated
                    ? message
                    : "Tresor gespeichert. Die automatische Sicherung konnte nicht erstellt werden.";
            }
            Status(message, !backupCreated);
        });
    }

    private async Task<VaultCredentialChange?> AskForCredentialChangeAsync(
        bool addKeyFile, bool keyFileRequired, bool helloConfigured)
    {
        var actionTitle = addKeyFile ? "Nur mit Schlüsseldatei öffnen" : "Masterpasswort ändern";
        var actionText = addKeyFile
            ? "Wähle eine Schlüsseldatei, ohne die der Tresor nicht geöffnet werden kann."
            : "Wähle ein neues Masterpasswort. Die bisherigen Tresorinhalte bleiben erhalten.";
        var confirmText = addKeyFile ? VaultResources.EnableKeyFileLabel : VaultResources.SaveChangesLabel;
        var confirmation = FluentButton(confirmText, Brushes.Primary);
        var cancel = FluentButton(VaultResources.CancelLabel, Brushes.Panel);
        var fields = new StackPanel { Spacing = 8 };
        var replacement = AddMasterPasswordField(fields, VaultResources.NewMasterPasswordLabel);
        var repeated = AddMasterPasswordField(fields, VaultResources.RepeatMasterPasswordLabel);
        var errorText = new TextBlock
        {
            IsVisible = false,
            Foreground = Brushes.Danger,
            TextWrapping = TextWrapping.Wrap
        };
        var keyFile = new TextBox
        {
            IsReadOnly = true,
            Watermark = VaultResources.StorageKeyFileWatermark
        };
        var browseKeyFile = FluentButton(VaultResources.ChooseButton, Brushes.Panel);
        var keyFileRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*, Auto"),
            ColumnSpacing = 8,
            Children = { keyFile, browseKeyFile }
        };
        Grid.SetColumn(browseKeyFile, 1);
        var removeKeyFile = new RadioButton
        {
            Content = VaultResources.UseOnlyMasterPasswordLabel,
            IsVisible = false
        };
        removeKeyFile.IsCheckedChanged += (_, _) => ValidateCredentialChange();
        var helloCheck = new CheckBox
        {
            Content = helloConfigured ? VaultResources.KeepHelloLabel : VaultResources.UseHelloLabel,
            IsChecked = false,
            IsVisible = false
        };
        browseKeyFile.Click += async (_, _) =>
        {
            var noticeWasVisible = keyFileNotice.IsVisible;
            keyFileNotice.IsVisible = false;
            if (await notifications.ChooseOpenFileAsync() is { } file)
            {
                keyFile.Text = file.Path;
                helloCheck.IsChecked = false;
            }
            else if (WindowState == WindowState.Minimized)
            {
                keyFileNotice.IsVisible = true;
            }
            else
            {
                keyFileNotice.IsVisible = noticeWasVisible;
            }
            ValidateCredentialChange();
        };
        keyFile.TextChanged += (_, _) =>
        {
            if (keyFile.Text?.Length > 0)
            {
                helloCheck.IsChecked = false;
                keyFileNotice.IsVisible = false;
            }
            removeKeyFile.IsVisible = !addKeyFile && keyFileRequired && keyFile.Text?.Length > 0;
            ValidateCredentialChange();
        };
        helloCheck.IsCheckedChanged += (_, _) =>
        {
            // Hello and a key file exclude each other: checking Hello clears the key file, and
            // choosing a key file unchecks Hello.
            if (helloCheck.IsChecked == true)
            {
                keyFile.Text = "";
                removeKeyFile.IsChecked = false;
            }
            ValidateCredentialChange();
        };

        // In add-key-file mode, a key file or Windows Hello is required before the password rules
        // are checked. The old password is taken from the unlock field.
        void ValidateCredentialChange()
        {
            var problem = !addKeyFile || keyFile.Text?.Length > 0 || helloCheck.IsChecked == true ? null :
                "Wähle für die zusätzliche Sicherung eine Schlüsseldatei oder Windows Hello.";
            if (problem is null)
            {
                problem = ValidateNewMasterPassword(MasterPassword.Text ?? "", replacement.Text ?? "", repeated.Text ?? "");
            }
            confirmation.IsEnabled = problem is null;
            errorText.Text = problem ?? "";
            errorText.IsVisible = problem is not null;
        }

        // When the main window is minimized, it is shown for the dialog and hidden again
        // afterwards, and the key file notice is restored to its earlier state.
        var noWindow = WindowState == WindowState.Minimized;
        var noticeWasVisible = keyFileNotice.IsVisible;
        keyFileNotice.IsVisible = false;
        if (noWindow)
        {
            SystemToast.Show(notifications.Owner, "Passwortänderung", addKeyFile ?
                $"{VaultResources.AddKeyFileTitle}. Wähle die Datei in Belrenix." :
                VaultResources.ChangeMasterPasswordTitle, ToastKind.Warning);
            Show();
        }

        var box = CreateDialog(actionTitle);
        box.Content = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = actionText, TextWrapping = TextWrapping.Wrap },
                fields,
                addKeyFile ? new TextBlock
                {
                    Text = "Die Schlüsseldatei wird danach zum Öffnen benötigt.",
                    TextWrapping = TextWrapping.Wrap
                } : removeKeyFile,
                addKeyFile ? keyFileRow : new TextBlock(),
                addKeyFile ? helloCheck : new TextBlock(),
                errorText,
                DialogButtons(cancel, confirmation)
            }
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                box.Close();
                e.Handled = true;
            }
        };
        replacement.Focus();
        ValidateCredentialChange();
        try
        {
            // Only a close result of true confirms; Escape and cancel close with null.
            var confirmed = await ShowModalAsync<object>(box) is true;
            var password = replacement.Text ?? "";
            // The key file path is stored as a full path so later opens do not depend on the
            // working directory.
            var keyFilePath = keyFile.Text is { Length: > 0 } selectedKeyFile ? Path.GetFullPath(selectedKeyFile) : null;
            return confirmed
                ? new VaultCredentialChange(password, keyFilePath, removeKeyFile.IsChecked == true, helloCheck.IsChecked == true)
                : null;
        }
        finally
        {
            if (noWindow)
            {
                Hide();
                if (noticeWasVisible)
                {
                    keyFileNotice.IsVisible = true;
                }
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; null means the password is
    /// acceptable.
    /// </summary>
    private static string? ValidateNewMasterPassword(string previous, string replacement, string confirmation)
    {
        // Length counts Unicode scalar values, not UTF-16 units. Eight characters outside the
        // Basic Multilingual Plane have string length 16 but count as 8 here. Whitespace-only
        // passwords are rejected whatever their length.
        if (replacement.EnumerateRunes().Count() < 8 || string.IsNullOrWhiteSpace(replacement))
        {
            return $"Das neue Masterpasswort braucht mindestens {8} Zeichen.";
        }
        if (replacement != confirmation)
        {
            return "Die neuen Masterpasswörter stimmen nicht überein.";
        }
        if (replacement == previous)
        {
            return "Wähle ein anderes Masterpasswort als das bisherige.";
        }
        // The byte limit is separate from the field's 4096-character MaxLength. 4096 characters of
        // "ä" are 8192 UTF-8 bytes and are rejected here.
        return System.Text.Encoding.UTF8.GetByteCount(replacement) <= 4096
            ? null
            : "Das neue Masterpasswort ist zu lang.";
    }

    private static TextBox AddMasterPasswordField(Panel fields, string label)
    {
        var labelText = new TextBlock { Text = label, Classes = { "label" } };
        // Undo is off so earlier password text is not kept in the box's undo history.
        var input = new TextBox { IsUndoEnabled = false, MaxLength = 4096 };
        var toggle = new ToggleButton();
        PasswordEye.Connect(input, toggle, label);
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

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string RemoveHelloAfterCredentialChange(IVaultStore target)
    {
        // Only IO and access errors are caught; either way a user-facing message is returned
        // instead of an exception.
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
        // Only unmasked boxes (PasswordChar '\0') with a selection are copied this way.
        if (e.Source is TextBox { PasswordChar: '\0', SelectedText: { Length: > 0 } text })
        {
            e.Handled = true;
            _ = CopyTextAsync(text);
        }
    }

    private async Task<bool> CopyTextAsync(string text, Guid? entryId = null)
    {
        if (busy || closePending || Clipboard is not { } clipboard)
        {
            return false;
        }

        // The semaphore serializes copy and clear, so a timed clear cannot run between
        // SetTextAsync and recording the copy.
        await clipboardOperations.WaitAsync();
        try
        {
            // Rechecked after the wait because a close may have started while this call was
            // queued.
            if (closePending)
            {
                return false;
            }
            await clipboard.SetTextAsync(text);
            // Text and a monotonic timestamp are kept so the timed clear knows both what to
            // compare and when it is due.
            clipboardCopy = new ClipboardCopy(text, Stopwatch.GetTimestamp());
            var selectedEntryId = entryId ?? CurrentEntry?.Id;
            // Use is recorded only while unlocked and with no unsaved draft.
            if (cipher is not null && !HasUnsavedEntry() && selectedEntryId is { } selectedEntryId_)
            {
                RecordEntryUse(selectedEntryId_);
            }
            if (clipboardOptions.Timed)
            {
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

    private async Task ClearClipboardAsync()
    {
        await clipboardOperations.WaitAsync();
        try
        {
            if (clipboardCopy is not { } copy || Clipboard is not { } clipboard)
            {
                return;
            }

            // The record is dropped before reading the clipboard. A failed clear is reported once
            // instead of being retried on every tick.
            clipboardCopy = null;
            // The clipboard is cleared only if it still holds the copied text, so anything the
            // user copied since is kept.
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

    private void QuitApplication()
    {
        // The flag is set only for the synchronous part of Close, which is where VerifyClosing
        // reads it. The finally resets it even if Close throws.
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

    private bool HasUnsavedEntry()
    {
        if (!editing)
        {
            return false;
        }

        // While editing with no saved entry, the draft always counts as unsaved. The title is
        // compared trimmed and notes as typed; images, files and fields compare in order.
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
                // A failed save only sets a status inside RunAsync, so the draft is checked again.
                return !HasUnsavedEntry();
            default:
                return false;
        }
    }

    /// <summary>
    /// This handler is async void, so e.Cancel only counts when set before the first await. Every
    /// path that needs async work cancels first, then calls Close again with closing set, which the
    /// first branch lets through.
    /// </summary>
    private async void VerifyClosing(object? sender, WindowClosingEventArgs e)
    {
        if (closing)
        {
            RememberWindowLayout();
            return;
        }

        // A close during a save, a pending close or an open dialog is refused outright, and a
        // staged update is dropped unless a close is already in progress.
        if (busy || closePending || dialog is not null)
        {
            e.Cancel = true;
            if (!closePending)
            {
                DiscardPendingUpdate();
            }
            return;
        }
        // Hide-to-tray applies only to a user closing the window. Quit, a pending update or other
        // close reasons fall through to a real close. quitRequested is read before any await, so
        // the value set in QuitApplication is seen here.
        if (!quitRequested && pendingUpdate is null && e.CloseReason == WindowCloseReason.WindowClosing &&
            trayIcon?.IsVisible == true && preferences.HideOnClose())
        {
            e.Cancel = true;
            RememberWindowLayout();
            // Minimizing is posted so it runs after this closing event has finished.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => WindowState = WindowState.Minimized);
            return;
        }

        // && binds tighter than ||. Cleanup is needed when the clipboard is cleared on exit and a
        // copy exists or a clipboard operation holds the semaphore, or when a Nextcloud session
        // has no saved login and must be disconnected.
        var needsCleanup = clipboardOptions.OnExit && (clipboardCopy is not null || clipboardOperations.CurrentCount == 0) ||
            nextcloudSession is not null && !HasSavedLogin(StorageChoice.Nextcloud);
        if (!needsCleanup && !HasUnsavedEntry() && templateEditor?.IsDirty != true)
        {
            RememberWindowLayout();
            // A false result from LaunchPendingUpdate keeps the window open.
            e.Cancel = !LaunchPendingUpdate();
            return;
        }

        e.Cancel = true;
        closePending = true;
        try
        {
            // Yields once at Background priority so the current Closing event completes before any
            // draft dialog is shown.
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
                        // The field is cleared before the await, so nothing else sees a session
                        // that is being disconnected.
                        nextcloudSession = null;
                        await nextcloud.DisconnectAsync();
                    }
                });
            }

            if (LaunchPendingUpdate())
            {
                closing = true;
                Close();
            }
        }
        finally
        {
            // closePending is always reset, even when a draft dialog was cancelled, so the user
            // can try to close again.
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
    /// Registered services are keyed by their storage choice.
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
        StorageFields.IsVisible = UsingDirectCloud;
        NextcloudServer.IsVisible = UsingNextcloud && !CloudConnected;
        CloudRememberLogin.IsVisible = UsingDirectCloud && !UsingProtonDrive && !CloudConnected &&
            OperatingSystem.IsWindows();
        ConnectCloud.IsVisible = !CloudConnected;
        ConnectCloud.IsEnabled = (!UsingGoogleDrive || preferences.GetGoogleDriveRegistration() is not null) &&
            (!UsingProtonDrive || ProtonDriveCli.IsAvailable(preferences.RootDirectory)) &&
            (!UsingRegisteredCloud || preferences.GetBrowserRegistration(CurrentStorage) is not null);
        ConnectCloud.Content = VaultResources.SignInToText(CloudLoginName);
        DisconnectCloud.IsVisible = CloudConnected;
        DisconnectCloud.Content = UsingProtonDrive ? VaultResources.SignOutProtonDriveLabel :
            UsingRegisteredCloud ? VaultResources.DisconnectOAuthLabel :
            VaultResources.DisconnectLabel;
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
        VaultCredentials.IsVisible = !UsingDirectCloud || CloudConnected;
        AccessButton.IsEnabled = VaultCredentials.IsVisible;
        UpdateHelloControls();
    }

    private async void ConnectCloudClicked(object? sender, RoutedEventArgs e)
    {
        const string Warning = "Prüfe die Serveradresse.";
        try
        {
            await SignInToCloudAsync();
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException ||
            NextcloudSession.IsConfigurationError(error))
        {
            Status(Warning, true);
        }
        catch (Exception error) when (OneDriveSession.IsConfigurationError(error) ||
            GoogleDriveSession.IsConfigurationError(error))
        {
            Status(VaultResources.GoogleDriveNotRegistered, true);
        }
        catch (Exception error) when (BrowserCloudSession.IsConfigurationError(error))
        {
            Status(error.Message, true);
        }
        catch (InvalidOperationException error) when (UsingProtonDrive)
        {
            Status(error.Message, true);
        }
        catch (Exception error) when (OneDriveSession.IsSecretStoreError(error) ||
            GoogleDriveSession.IsSecretStoreError(error) || NextcloudSession.IsSecretStoreError(error) ||
            ProtonDriveCli.IsConfigurationError(error) || error is IOException or UnauthorizedAccessException)
        {
            Status(UsingProtonDrive ? error.Message : VaultResources.CloudLoginNotWorking, true);
        }
        catch (Exception error) when (OneDriveSession.IsUserCancellation(error) ||
            GoogleDriveSession.IsUserCancellation(error) || DropboxSession.IsUserCancellation(error) ||
            NextcloudSession.IsUserCancellation(error) || ProtonDriveCli.IsUserCancellation(error))
        {
            Status(VaultResources.CloudLoginCanceled, false);
        }
        catch (Exception error) when (OneDriveSession.IsInformationError(error) ||
            GoogleDriveSession.IsInformationError(error) ||
            NextcloudSession.IsInformationError(error))
        {
            Status(VaultResources.CloudLoginNotWorking, true);
        }
        catch (Exception error) when (ProtonDriveCli.IsInformationError(error))
        {
            Status(error.Message, true);
        }
        catch (OperationCanceledException)
        {
            Status(VaultResources.CloudLoginCanceled, false);
        }
        finally
        {
            // Runs on every outcome so the cancel button has no stale source and the controls
            // reflect the final state.
            cloudLoginCancellation = null;
            UpdateCloudControls();
        }
    }

    private async Task SignInToCloudAsync()
    {
        var rememberLogin = CloudRememberLogin.IsEnabled && CloudRememberLogin.IsChecked == true;
        ConnectCloud.IsEnabled = false;
        CancelCloudLogin.IsEnabled = true;
        CloudTools.IsVisible = true;
        CloudConnectionLabel.Text = UsingDropbox ? VaultResources.DropboxConnectionWaitingText :
            UsingRegisteredCloud ? $"Warte auf die Anmeldung bei {CloudName}. Schließe die Anmeldung im Browser ab." :
            UsingProtonDrive ? VaultResources.ProtonDriveSignInWaitingText :
            UsingNextcloud ? VaultResources.NextcloudConnectionWaitingText : VaultResources.CloudConnectionWaitingText;
        // The source is also held in cloudLoginCancellation for the cancel button. The field is
        // cleared in ConnectCloudClicked's finally.
        using var cancellation = cloudLoginCancellation = new CancellationTokenSource();
        var cancellationToken = cancellation.Token;
        if (UsingProtonDrive && protonDriveCli is not null)
        {
            CloudConnectionLabel.Text = VaultResources.ProtonDriveAlreadySignedInText;
            return;
        }
        if (UsingRegisteredCloud)
        {
            var cloud = CurrentStorage;
            // The null-forgiving operator relies on the connect button being enabled only when a
            // registration exists.
            using var session = new BrowserCloudSession(cloud, preferences.GetBrowserRegistration(cloud)!);
            var token = await session.SignInAsync(OpenNextcloudBrowser, cancellationToken);
            // The refresh token is either saved or explicitly removed, so a token from an earlier
            // remembered login does not survive an unremembered one.
            if (rememberLogin)
            {
                await credentials.SaveRefreshTokenAsync(cloud, token);
                await preferences.RememberCloudLoginAsync(cloud);
            }
            else
            {
                await credentials.RemoveRefreshTokenAsync(cloud);
                await preferences.RememberCloudLoginAsync(cloud, false);
            }
            var connected = await session.ConnectAsync(cancellationToken);
            registeredCloudSessions[cloud] = connected;
            CloudConnectionLabel.Text = VaultResources.CloudConnectedText(cloud.Name);
            return;
        }
        if (UsingOneDrive)
        {
            ConnectedCloudAccount? account;
            try
            {
                account = await credentials.GetOneDriveAccountAsync();
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException or
                IOException or UnauthorizedAccessException)
            {
                account = null;
            }
            if (account is { } connectedAccount)
            {
                CloudConnectionLabel.Text = VaultResources.CloudAccountCheckingText(connectedAccount.Username);
                // A silent check is tried first. If adopting the session fails in a way RunAsync
                // does not handle, the session is disconnected and the error rethrown.
                var verifiedSession = await OneDriveSession.VerifySilentAsync(
                    preferences.RootDirectory, preferences.GetOneDriveRegistration(), preferences.IsPortable);
                if (verifiedSession is not null)
                {
                    try
                    {
                        await RunAsync(async () =>
                        {
                            await AdoptCloudSessionAsync(verifiedSession, VaultResources.CloudConnectionChanged);
                            CloudConnectionLabel.Text = VaultResources.CloudConnectedText(CloudName);
                        });
                        return;
                    }
                    catch
                    {
                        await verifiedSession.DisconnectAsync();
                        throw;
                    }
                }

                var result = await ShowCloudAccountDialogAsync(
                    VaultResources.SameCloudAccountTitle,
                    VaultResources.SameCloudAccountMessage(connectedAccount.Username),
                    VaultResources.UseConnectedAccountLabel,
                    VaultResources.DifferentAccountLabel);
                if (result is null)
                {
                    return;
                }

                // "reuse" reconnects silently. Any other answer discards the cached account and
                // falls through to a full browser sign-in below.
                if (result == "reuse")
                {
                    await ContinueCloudLoginAsync(rememberLogin,
                        _ => OneDriveSession.ReconnectSilentlyAsync(
                            preferences.RootDirectory, preferences.GetOneDriveRegistration(), preferences.IsPortable));
                    return;
                }

                if (!SecureNotificationOwner.IsVisibleWindow(notifications.Owner))
                {
                    await notifications.RunSecureAsync(() => Task.CompletedTask);
                }
                await OneDriveSession.DiscardCachedAccountAsync(
                    preferences.RootDirectory, preferences.GetOneDriveRegistration(), preferences.IsPortable);
            }
        }
        if (UsingGoogleDrive)
        {
            ConnectedCloudAccount? account;
            try
            {
                account = await credentials.GetGoogleDriveAccountAsync();
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException or
                IOException or UnauthorizedAccessException)
            {
                account = null;
            }
            if (account is { } connectedAccount)
            {
                CloudConnectionLabel.Text = VaultResources.CloudAccountCheckingText(connectedAccount.Username);
                var verifiedSession = await GoogleDriveSession.VerifySilentAsync(
                    preferences.RootDirectory, preferences.GetGoogleDriveRegistration()!, preferences.IsPortable);
                if (verifiedSession is not null)
                {
                    try
                    {
                        await RunAsync(async () =>
                        {
                            await AdoptCloudSessionAsync(verifiedSession, VaultResources.GoogleDriveConnectionChanged);
                            CloudConnectionLabel.Text = VaultResources.GoogleDriveStoredText(verifiedSession.AccountName);
                        });
                        return;
                    }
                    catch
                    {
                        await verifiedSession.DisconnectAsync();
                        throw;
                    }
                }

                var result = await ShowCloudAccountDialogAsync(
                    VaultResources.SameCloudAccountTitle,
                    VaultResources.SameCloudAccountMessage(connectedAccount.Username),
                    VaultResources.UseConnectedAccountLabel,
                    VaultResources.DifferentAccountLabel);
                if (result is null)
                {
                    return;
                }

                if (result == "reuse")
                {
                    await ContinueCloudLoginAsync(rememberLogin,
                        _ => GoogleDriveSession.ReconnectSilentlyAsync(
                            preferences.RootDirectory, preferences.GetGoogleDriveRegistration()!,
                            preferences.IsPortable));
                    return;
                }

                if (!SecureNotificationOwner.IsVisibleWindow(notifications.Owner))
                {
                    await notifications.RunSecureAsync(() => Task.CompletedTask);
                }
                await GoogleDriveSession.DiscardCachedAccountAsync(
                    preferences.RootDirectory, preferences.GetGoogleDriveRegistration()!, preferences.IsPortable);
            }
        }
        if (UsingNextcloud)
        {
            var cloudAddress = CloudAddress.Text;
            var serverAddress = string.IsNullOrWhiteSpace(cloudAddress) ? null : cloudAddress.Trim();
            ConnectedCloudAccount? account;
            try
            {
                account = serverAddress is null ? null : await credentials.GetNextcloudAccountAsync(serverAddress);
            }
            catch (Exception error)
                when (error is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
            {
                account = null;
            }
            if (account is { } connectedAccount)
            {
                CloudConnectionLabel.Text = VaultResources.CloudAccountCheckingText(connectedAccount.Username);
                var verifiedSession = await NextcloudSession.VerifySilentAsync(
                    serverAddress!, preferences.RootDirectory, preferences.IsPortable);
                if (verifiedSession is not null)
                {
                    try
                    {
                        await RunAsync(async () =>
                        {
                            await AdoptCloudSessionAsync(verifiedSession, VaultResources.NextcloudConnectionChanged);
                            CloudConnectionLabel.Text = VaultResources.NextcloudStoredText(verifiedSession.Username);
                        });
                        return;
                    }
                    catch
                    {
                        await verifiedSession.DisconnectAsync();
                        throw;
                    }
                }

                var result = await ShowCloudAccountDialogAsync(
                    VaultResources.SameCloudAccountTitle,
                    VaultResources.SameCloudAccountMessage(connectedAccount.Username),
                    VaultResources.UseConnectedAccountLabel,
                    VaultResources.DifferentAccountLabel);
                if (result is null)
                {
                    return;
                }

                if (result == "reuse")
                {
                    await ContinueCloudLoginAsync(rememberLogin,
                        _ => NextcloudSession.ReconnectSilentlyAsync(
                            serverAddress!, preferences.RootDirectory, preferences.IsPortable));
                    return;
                }

                if (!SecureNotificationOwner.IsVisibleWindow(notifications.Owner))
                {
                    await notifications.RunSecureAsync(() => Task.CompletedTask);
                }
                await NextcloudSession.DiscardCachedAccountAsync(
                    serverAddress!, preferences.RootDirectory, preferences.IsPortable);
            }
        }

        // Registered services and early returns have already left the method. OneDrive is the
        // fallback branch when no other service matches.
        await ContinueCloudLoginAsync(rememberLogin, CancellationToken =>
           UsingDropbox ?
            DropboxSession.AuthorizeAsync(
                preferences.RootDirectory, DropboxSession.RegisteredAppKey,
                OpenNextcloudBrowser, CancellationToken, preferences.IsPortable) :
            UsingGoogleDrive ?
            GoogleDriveSession.AuthorizeAsync(
                preferences.RootDirectory, preferences.GetGoogleDriveRegistration()!,
                OpenNextcloudBrowser, CancellationToken, preferences.IsPortable) :
            UsingProtonDrive ?
            ProtonDriveCli.LoginAsync(
                preferences.RootDirectory, OpenNextcloudBrowser, CancellationToken) :
            UsingNextcloud ?
            NextcloudSession.AuthorizeAsync(
                CloudAddress.Text!.Trim(), preferences.RootDirectory,
                OpenNextcloudBrowser, CancellationToken, preferences.IsPortable) :
            OneDriveSession.AuthorizeAsync(
                preferences.RootDirectory, preferences.GetOneDriveRegistration(),
                OpenNextcloudBrowser, CancellationToken, preferences.IsPortable), cancellationToken);
    }

    private void CancelCloudLoginClicked(object? sender, RoutedEventArgs e) =>
        cloudLoginCancellation?.Cancel();

    private static void OpenNextcloudBrowser(Uri login)
    {
        try
        {
            // Opening a URL in the default browser needs UseShellExecute. This method serves every
            // service's browser sign-in, and the started process is not tracked.
            var startInfo = new ProcessStartInfo(login.AbsoluteUri) { UseShellExecute = true };
            using var process = Process.Start(startInfo);
        }
        catch (Win32Exception error)
        {
            // Rewrapped as IOException so the IO handler in ConnectCloudClicked reports it.
            throw new IOException("Der Standardbrowser konnte für die Nextcloud-Anmeldung nicht geöffnet werden.", error);
        }
    }
}
