/*
 * Builds the list item templates MainWindow uses to render entries and attachments, and defines
 * the sort and view choices for the entry list. Each template is a static FuncDataTemplate that
 * creates fresh controls for each item and binds them by path to the item's properties. The two
 * attachment records pair a core file or image with a Guid and expose its Name for those bindings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Vault.Core;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vault.Desktop;

/// <summary>
/// Record equality compares both Id and File; Name forwards to the file so the template binds to it
/// without reaching into File.
/// </summary>
internal sealed record EntryFileAttachment(Guid Id, VaultFile File)
{
    public string Name => File.Name;
}

internal sealed record EntryImageAttachment(Guid Id, VaultImage Image)
{
    public string Name => Image.Name;
}

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each entry becomes a two-column row: the title stretches and trims with an ellipsis, and the
    /// star takes only the width it needs.
    /// </summary>
    private static readonly FuncDataTemplate<Entry> EntryItemTemplate = new((_, _) =>
    {
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 7
        };
        // The row's accessible name is bound to the title as a whole, independent of the child
        // text blocks.
        row.Bind(AutomationProperties.NameProperty, new Binding("Title"));

        TextBlock title = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        row.Children.Add(title);

        TextBlock favorite = new() { Text = "★" };
        Grid.SetColumn(favorite, 1);
        // The star color comes from the AppFavorite resource as an observable, so it follows later
        // resource changes such as a theme switch.
        favorite.Bind(TextBlock.ForegroundProperty, favorite.GetResourceObservable("AppFavorite"));
        // The star is hidden unless the entry's IsFavorite is true.
        favorite.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
        row.Children.Add(favorite);

        return row;
    });

    /// <summary>
    /// Both attachment templates show only the name; nameof keeps the binding path tied to the
    /// record property if it is renamed.
    /// </summary>
    private static readonly FuncDataTemplate<EntryImageAttachment> ImageAttachmentTemplate = new((_, _) =>
    {
        TextBlock name = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(EntryImageAttachment.Name)));
        return name;
    });

    private static readonly FuncDataTemplate<EntryFileAttachment> FileAttachmentTemplate = new((_, _) =>
    {
        TextBlock name = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(EntryFileAttachment.Name)));
        return name;
    });

    private enum EntrySort
    {
        Default,
        Ascending,
        Descending,
        FavoritesFirst
    }

    private enum EntryView
    {
        Category,
        All,
        Favorites,
        Recent
    }
}
