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
using VaultFile = Vault.Core.Vault;

namespace Vault.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pairs each entry field kind with its user-facing label; every kind appears exactly once.
    /// </summary>
    internal static readonly (EntryFieldKind Kind, string Label)[] EntryFieldTypes =
    [
        (EntryFieldKind.Text, "Normal text"),
        (EntryFieldKind.Secret, "Secret"),
        (EntryFieldKind.TwoFactor, "2FA code"),
        (EntryFieldKind.Note, "Note"),
        (EntryFieldKind.PasswordHistory, "Password history"),
        (EntryFieldKind.Date, "Date"),
        (EntryFieldKind.Time, "Time"),
        (EntryFieldKind.Number, "Number"),
        (EntryFieldKind.Tags, "Tags"),
        (EntryFieldKind.Link, "Link"),
        (EntryFieldKind.Email, "Email address"),
        (EntryFieldKind.Phone, "Phone number"),
        (EntryFieldKind.File, "File"),
        (EntryFieldKind.HiddenText, "Hidden text")
    ];
    /// <summary>
    /// Covers both local and cloud vault files; the MIME type is generic binary.
    /// </summary>
    internal static readonly FilePickerFileType VaultFileType = new("Vault")
    {
        Patterns = ["*.vault", "*.vault.cloud"], MimeTypes = ["application/octet-stream"]
    };
    /// <summary>
    /// Accepts several key file extensions.
    /// </summary>
    internal static readonly FilePickerFileType KeyFileType = new("Vault key")
    {
        Patterns = ["*.key", "*.belrenixkey", "*.keyfile", "*.vaultkey"], MimeTypes = ["application/octet-stream"]
    };
    private static readonly FilePickerFileType AllFiles = new("All files") { Patterns = ["*"] };
    private static readonly CategoryOption Favorites = CategoryOption.Favorites;
    private static readonly CategoryOption Recent = CategoryOption.Recent;
    private static readonly CategoryOption AllCategories = CategoryOption.All;
    /// <summary>
    /// The three built-in views, in the order Favorites, Recent, All.
    /// </summary>
    private static readonly CategoryOption[] QuickViews = [Favorites, Recent, AllCategories];
    /// <summary>
    /// Uses the reserved none id so entries without a category can be picked like any other
    /// category.
    /// </summary>
    private static readonly CategoryOption NoCategory = new(Category.NoneId, "No category");
    private readonly UnlockBackoff unlockBackoff = new();
    private readonly DispatcherTimer timer;
    private readonly DesktopPreferences preferences;
    private VaultCipher cipher;
    private IVaultStore store;
    private VaultData data;
    private string revision;
    private ImmutableArray<EntryField> draftAdditionalFields = [];
    private ImmutableArray<string> draftRemovedFieldIds = [];
    private EntryTemplate newEntryTemplate;
    private ImmutableArray<EntryFileAttachment> entryAttachments = [];
    private string keyPath;
    private bool startupFileRequested;
    private Window? dialog;
    private Entry? editedEntry;
    private Guid? displayedEntryId;
    private Dictionary<Guid, DateTimeOffset> entryHistory = [];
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
    /// With an initial and maximum count of one, at most one clipboard operation holds this at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim clipboardOperations = new(1, 1);
    private bool closePending;
    private bool quitRequested;
    private readonly DesktopPreferences.CloudSettings cloudSettings;
    private OneDriveSession? oneDriveSession;
    private BrowserOAuthSession? dropboxSession;
    private BrowserOAuthSession? googleDriveSession;
    /// <summary>
    /// Keyed by storage choice, so each choice holds at most one registered session.
    /// </summary>
    private readonly Dictionary<StorageChoice, BrowserOAuthSession> registeredCloudSessions = [];
    private NextcloudSession? nextcloudSession;
    private ProtonDriveCli? protonDriveCli;
    private readonly Dictionary<StorageChoice, DesktopPreferences.CloudLoginCache> cloudLogins;
    private CancellationTokenSource? cloudLoginCancellation;
    private bool windowOpened;
    private EntrySort entrySort;
    private EntrySort recentEntrySort;
    private static readonly FilePickerFileType ImageFileType = new("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp"], MimeTypes = ["image/*"] };
    private ImmutableArray<EntryImageAttachment> entryImages = [];
    private static readonly FilePickerFileType CsvFile = new("CSV file") { Patterns = ["*.csv"], MimeTypes = ["text/csv"] };
    /// <summary>
    /// Held weakly so that remembering the target text box does not keep a discarded control alive.
    /// </summary>
    private WeakReference<TextBox>? keyboardTarget;
    private string? activeKeyFilePath;
    private string? suggestedKeyFilePath;
    private int keyFileLookup;
    private bool keyFileSuggestionCleared;
    /// <summary>
    /// Width of the category pane when collapsed.
    /// </summary>
    private const double CollapsedCategoryWidth = 36;
    /// <summary>
    /// The expanded category pane width should not go below this.
    /// </summary>
    private const double MinimumCategoryWidth = 190;
    private double expandedCategoryWidth;
    private byte[]? lastEncrypted;
    private Size normalWindowSize;
    private bool maximizedWindow;
    private string? pendingLaunchFile;
    private readonly TemplateLibrary templateLibrary = TemplateLibrary.Default();
    private TemplateLibrary.Snapshot portableTemplates;
    private TemplateEditorPane templateEditor;
    /// <summary>
    /// Adding a field needs edit mode, a writable vault and a template, and stops once the template
    /// holds 64 fields.
    /// </summary>
    private bool CanAddEntryField =>
        editing && Writable && EntryFields.Template is { } template && template.Fields.Length < 64;
    private TrayIcon? trayIcon;
    private bool startupUpdatePending;
    private UpdateRelease? startupUpdate;
    private ManagedUpdate? pendingUpdate;
}
