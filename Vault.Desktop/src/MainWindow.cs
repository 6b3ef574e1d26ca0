/*
 * Holds the main window's state: the open vault and its store and cipher, draft edits for the
 * current entry, clipboard and idle-lock settings, cloud login sessions, layout sizes, tray icon
 * and pending updates.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Vault.Core;

namespace Vault.Desktop;
public sealed partial class MainWindow : Window
{
    private readonly UnlockBackoff unlockBackoff = new();
    /// <summary>
    /// Ticks once a second; a DispatcherTimer raises Tick on the UI thread, so handlers can touch
    /// controls directly.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DesktopPreferences preferences;
    private VaultCipher cipher;
    private IVaultStore store;
    /// <summary>
    /// Starts as VaultData.Empty rather than null, so reads before any vault loads see an empty
    /// vault.
    /// </summary>
    private VaultData data = VaultData.Empty;
    private string revision;
    /// <summary>
    /// Field edits are kept as draft lists, added fields and removed field ids, starting empty.
    /// </summary>
    private ImmutableArray<EntryField> draftAdditionalFields = [];
    private ImmutableArray<string> draftRemovedFieldIds = [];
    private EntryTemplate newEntryTemplate;
    private ImmutableArray<EntryFileAttachment> entryAttachments = [];
    private string createdKeyFilePath;
    private bool startupFileRequested;
    private Window? dialog;
    private Entry? editedEntry;
    private Guid? displayedEntryId;
    /// <summary>
    /// Maps each entry id to a timestamp; a repeated id overwrites the earlier value.
    /// </summary>
    private Dictionary<Guid, DateTimeOffset> entryUse = [];
    private DesktopPreferences.LastVaultLocation lastVault;
    private long activeAt;
    private IdleLockOptions idleLockOptions;
    private bool ready;
    private bool busy;
    private bool editing;
    private bool refreshing;
    private bool closing;
    private bool browserEnabled;
    private CancellationTokenSource? browserListener;
    private ClipboardOptions clipboardOptions;
    private ClipboardCopy? clipboardCopy;
    /// <summary>
    /// A count of one lets only one clipboard operation hold it at a time, so callers that wait on
    /// it run one after another.
    /// </summary>
    private readonly SemaphoreSlim clipboardOperations = new(1, 1);
    private bool closePending;
    private bool quitRequested;
    private readonly DesktopPreferences.CloudSettings cloudSettings;
    private OneDriveSession? oneDriveSession;
    private BrowserOAuthSession? dropboxSession;
    private BrowserOAuthSession? googleDriveSession;
    /// <summary>
    /// Keyed by StorageChoice, so each storage choice holds at most one registered session.
    /// </summary>
    private readonly Dictionary<StorageChoice, BrowserOAuthSession> registeredCloudSessions = [];
    private NextcloudSession? nextcloudSession;
    private ProtonDriveCli? protonDriveCli;
    private readonly Dictionary<StorageChoice, DesktopPreferences.CloudLoginCache> cloudLogins = [];
    private CancellationTokenSource? cloudLoginCancellation;
    private bool windowOpened;
    private EntrySort entrySort;
    private EntrySort recentEntrySort;
    private ImmutableArray<EntryImageAttachment> entryImages = [];
    /// <summary>
    /// A weak reference does not keep the TextBox alive, so it may be gone when read.
    /// </summary>
    private WeakReference<TextBox>? keyboardTarget;
    private string? activeKeyFilePath;
    private string? suggestedKeyFilePath;
    private int keyFileLookup;
    private bool keyFileSuggestionCleared;
    private const double CollapsedCategoryWidth = 36;
    private const double MinimumCategoryWidth = 190;
    private double expandedCategoryWidth;
    private byte[]? lastEncrypted;
    private Size normalWindowSize;
    private bool maximizedWindow;
    private string? pendingLaunchFile;
    private readonly TemplateLibrary templateLibrary;
    private TemplateLibrary.Snapshot portableTemplates;
    private TemplateEditorPane templateEditor;
    /// <summary>
    /// True only while editing a writable vault whose template is set and holds fewer than
    /// EntryTemplates.MaxFields fields; a template already at the limit blocks another field.
    /// </summary>
    private bool CanAddEntryField =>
        editing && Writable && EntryFields.Template is { } template && template.Fields.Length < EntryTemplates.MaxFields;
    private TrayIcon? trayIcon;
    private bool startupUpdatePending;
    private UpdateRelease? startupUpdate;
    private ManagedUpdate? pendingUpdate;
}
