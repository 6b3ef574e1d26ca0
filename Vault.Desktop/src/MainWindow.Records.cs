using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Vault.Core;
using AvaloniaApplication = Avalonia.Application;

namespace Vault.Desktop;

/// <summary>
/// The application's main window.
/// </summary>
public sealed partial class MainWindow : Window
{
    private sealed record CategoryOption(Guid? Id, string Name, EntryView View = EntryView.Category)
    {
        /// <summary>
        /// Lists without a data template display ToString, so this is the visible row text.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record BrowserAccount(Guid Id, string Title, string UserName)
    {
        /// <summary>
        /// An empty user name leaves just the title, so the row never ends in a bare " · ".
        /// </summary>
        public override string ToString() => UserName.Length == 0 ? Title : Title + " · " + UserName;
    }

    /// <summary>A master-password change waiting to be applied to the open vault and persisted.</summary>
    private sealed class VaultCredentialChange(
        string current,
        string replacement)
    {
        internal string Current { get; } = current;
        internal string New { get; } = replacement;
    }

    /// <summary>The last copy the app made, and when. The timestamp lets a later clear tell whether the
    /// clipboard still holds that copy or something the user copied afterwards. Kept in memory only, so the
    /// secret never survives a lock.</summary>
    private sealed record ClipboardCopy(string? Text, long CopiedAt);

    /// <summary>One row in browse mode (and in every selector): an entry and the template it renders with.</summary>
    private sealed record QuickEntry(Entry Entry, EntryTemplate Template)
    {
        /// <summary>
        /// Lets callers pass the whole template set. EntryTemplates.Resolve picks the template this
        /// entry renders with.
        /// </summary>
        internal QuickEntry(Entry entry, ImmutableArray<EntryTemplate> templates)
            : this(entry, EntryTemplates.Resolve(entry, templates))
        {
        }

        public override string ToString()
        {
            string? user = Entry.Fields.GetValueOrDefault("username");
            // The username shows only when it is non-empty and the template does not mark a
            // "username" field as secret. Otherwise the template name takes its place, so a secret
            // value never appears in the row text. For example, "Mail · alice" or "Mail · Login".
            bool username = user is { Length: > 0 }
                && !Template.Fields.Any(field => field.Id == "username" && field.IsSecret);
            return Entry.Title + " · " + (username ? user : Template.Name);
        }
    }

    /// <summary>
    /// A field to act on from the picker.
    /// </summary>
    private sealed record QuickField(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// What a row's eye does: the entry and the field it acts on.
    /// </summary>
    private sealed record QuickAction(Guid Id, string Field);

    /// <summary>
    /// A single row in the archive list.
    /// </summary>
    private sealed record ArchiveChoice(ArchivedEntry Entry, bool Purge, string? PasswordFieldId = null);

    private sealed record PasswordField(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// One row in the backup picker.
    /// </summary>
    private sealed record BackupChoice(VaultBackups.Version Version);

    /// <summary>One row in the password-history picker: a snapshot of the open entry.</summary>
    private sealed record SnapshotChoice(Entry Entry);

}
