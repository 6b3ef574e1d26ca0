using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Vault.Desktop;

/// <summary>
/// The controls that open the web links of a text: a link button beside a field, link buttons
/// under a text and the link items of a menu. Opening itself is left to the caller's action.
/// </summary>
internal static class WebLinkActions
{
    private static readonly Geometry Icon = Geometry.Parse(
        "M14,3 H21 V10 H19 V6.4 L11.7,13.7 L10.3,12.3 L17.6,5 H14 Z M5,5 H12 V7 H7 V17 H17 V12 H19 V19 H5 Z");

    /// <summary>
    /// The button shows only while the text holds a link. One link opens on click; several are
    /// offered in a menu under the button.
    /// </summary>
    internal static void Connect(TextBox input, Button button, string name, Action<Uri> open, bool allowBareHost)
    {
        button.Content = new PathIcon { Width = 17, Height = 17, Data = Icon, IsHitTestVisible = false };
        button.Width = 38;
        button.MinHeight = 34;
        button.Padding = new Thickness(0);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, name);
        input.TextChanged += (_, _) => Update();
        button.Click += (_, _) =>
        {
            // The links are read again at click time, so an edit since the last update counts.
            var links = WebLinks.Find(input.Text ?? "", allowBareHost);
            if (links.Count == 1) open(links[0]);
            else if (links.Count > 1)
                new MenuFlyout { ItemsSource = links.Select(address => MenuItem(address, open)).ToArray() }
                    .ShowAt(button);
        };
        Update();

        void Update() => button.IsVisible = WebLinks.Find(input.Text ?? "", allowBareHost).Count > 0;
    }

    /// <summary>
    /// Fills the panel with one button per link of the text, and hides it while there is none.
    /// Bare host names are not links here.
    /// </summary>
    internal static void ConnectTextLinks(TextBox input, Panel panel, Action<Uri> open)
    {
        input.TextChanged += (_, _) => Update();
        Update();

        void Update()
        {
            panel.Children.Clear();
            foreach (var address in WebLinks.Find(input.Text ?? ""))
            {
                // A TextBlock keeps underscores in the address from turning into access keys.
                var link = new Button
                {
                    Content = new TextBlock { Text = address.AbsoluteUri, TextTrimming = TextTrimming.CharacterEllipsis },
                    Classes = { "quiet" },
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                AutomationProperties.SetName(link, "Weblink öffnen: " + address.AbsoluteUri);
                ToolTip.SetTip(link, address.AbsoluteUri);
                link.Click += (_, _) => open(address);
                panel.Children.Add(link);
            }
            panel.IsVisible = panel.Children.Count > 0;
        }
    }

    /// <summary>
    /// A menu item that opens the address. Without a header it shows the address itself.
    /// </summary>
    internal static Avalonia.Controls.MenuItem MenuItem(Uri address, Action<Uri> open, string? header = null)
    {
        var item = new Avalonia.Controls.MenuItem
        {
            Header = header is null ? new TextBlock { Text = address.AbsoluteUri } : header
        };
        ToolTip.SetTip(item, address.AbsoluteUri);
        item.Click += (_, _) => open(address);
        return item;
    }
}
