using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

/// <summary>
/// A window over a new vault in its own temporary settings folder, driven like a user does.
/// </summary>
internal sealed class WindowHarness : IDisposable
{
    public const string Password = "Korrekt-Pferd-Batterie-42";
    public readonly string Root = Directory.CreateTempSubdirectory("vault-jobs-").FullName;
    public string Vault => Path.Combine(Root, "tresor.pvault");
    public MainWindow Window = null!;

    public static async Task<WindowHarness> CreateAsync()
    {
        var harness = new WindowHarness();
        var window = harness.Restart();
        window.CreateMode.IsChecked = true;
        window.LocalPath.Text = harness.Vault;
        window.MasterPassword.Text = window.ConfirmPassword.Text = Password;
        await harness.Click(window.AccessButton, () => window.VaultPage.IsVisible);
        return harness;
    }

    /// <summary>Closes the window if one is open and shows a new one on the same settings folder.</summary>
    public MainWindow Restart()
    {
        Window?.Close();
        Window = new MainWindow(new DesktopPreferences(Root));
        Window.Show();
        return Window;
    }

    public async Task LockAndOpenAsync(string password = Password, string? keyFile = null)
    {
        await Click(Window.LockButton, () => Window.AccessPage.IsVisible);
        await OpenAsync(password, keyFile);
    }

    public async Task OpenAsync(string password = Password, string? keyFile = null)
    {
        Window.OpenMode.IsChecked = true;
        Window.LocalPath.Text = Vault;
        if (keyFile is not null) Window.KeyPathInput.Text = keyFile;
        Window.MasterPassword.Text = password;
        await Click(Window.AccessButton, () => Window.VaultPage.IsVisible);
    }

    /// <summary>The titles in the entry list, in the order shown.</summary>
    public string[] Titles => Window.EntryList.Items.OfType<Vault.Core.Entry>().Select(entry => entry.Title).ToArray();

    /// <summary>The names in the category list, and the selected one.</summary>
    public string[] Categories => Window.CategoryList.Items.Select(Name).ToArray();
    public string Category => Name(Window.CategoryList.SelectedItem);
    private static string Name(object? option) => (string)option!.GetType().GetProperty("Name")!.GetValue(option)!;

    /// <summary>Runs a change and waits until the vault has been written.</summary>
    public async Task Saved(Action change)
    {
        Window.StatusLine.Text = "";
        change();
        await Until(() => Window.StatusLine.Text == "Tresor gespeichert." && Window.LockMenu.IsEnabled);
        await Task.Delay(50);
    }

    /// <summary>Adds a website entry through the entry editor and waits until it is saved.</summary>
    public async Task AddWebsiteAsync(string title, string password = "")
    {
        Choose(Window.NewEntryMenu.ItemsSource, "Webseite");
        Window.EntryTitle.Text = title;
        All<TextBox>(Window.EntryFields)[2].Text = password;
        await Saved(() => Tap(Window.SaveEntry));
    }

    /// <summary>Changes the settings window's controls and saves them.</summary>
    public async Task SettingsAsync(Action<SettingsWindow> change)
    {
        await Menu(Window.SettingsMenu, () => Window.OwnedWindows.Count == 1);
        var settings = (SettingsWindow)await Owned();
        change(settings);
        Tap(settings.SaveSettings);
        await Until(() => settings.SaveStatus.Text == "Einstellungen gespeichert.");
        settings.Close();
    }

    public Task Click(Button button, Func<bool> done) => MainWindowTests.Click(Window, button, done);

    public Task Until(Func<bool> done) => MainWindowTests.Until(Window, done);

    /// <summary>Clicks a menu item and waits for its work to end.</summary>
    public Task Menu(MenuItem item, Func<bool> done)
    {
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        return Until(done);
    }

    /// <summary>Clicks the menu item with this header under the given items (a template, a field kind).</summary>
    public static void Choose(System.Collections.IEnumerable? items, string header) =>
        items!.OfType<MenuItem>().Single(item => (item.Header as string) == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Waits for the newest window the main window owns (a dialog or tool window).</summary>
    public async Task<Window> Owned()
    {
        await Until(() => Window.OwnedWindows.Count > 0);
        return Window.OwnedWindows[^1];
    }

    /// <summary>Presses the button with this text in the newest owned window.</summary>
    public async Task Press(string text, Func<bool> done)
    {
        Button(await Owned(), text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await Until(done);
    }

    public static void Tap(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static Button Button(ILogical parent, string text) =>
        parent.GetLogicalDescendants().OfType<Button>().First(button => button.Content as string == text);

    public static T[] All<T>(ILogical parent) => parent.GetLogicalDescendants().OfType<T>().ToArray();

    public void Dispose()
    {
        Window?.Close();
        Picker.Paths.Clear();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// The file pickers of the headless windows: each pick takes the next queued path, an empty queue
/// cancels. Registered through Avalonia's storage provider factory.
/// </summary>
internal sealed class Picker : IStorageProviderFactory
{
    public static readonly Queue<string> Paths = new();

    public IStorageProvider CreateProvider(TopLevel topLevel) => Proxy.Create<IStorageProvider>(Answer);

    private static object? Answer(string method) => method switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Paths.TryDequeue(out var path) ? [Item<IStorageFile>(path)] : []),
        "SaveFilePickerAsync" => Task.FromResult(Paths.TryDequeue(out var path) ? Item<IStorageFile>(path) : null),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Paths.TryDequeue(out var path) ? [Item<IStorageFolder>(path)] : []),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        _ when method.StartsWith("get_Can") => true,
        _ => throw new NotSupportedException(method)
    };

    private static T Item<T>(string path) where T : class, IStorageItem => Proxy.Create<T>(method => method switch
    {
        "get_Name" => Path.GetFileName(path),
        "get_Path" => new Uri(path),
        "Dispose" => null,
        _ => throw new NotSupportedException(method)
    });

    public class Proxy : DispatchProxy
    {
        private Func<string, object?> answer = null!;

        public static T Create<T>(Func<string, object?> answer) where T : class
        {
            var proxy = Create<T, Proxy>();
            ((Proxy)(object)proxy).answer = answer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => answer(method!.Name);
    }
}
