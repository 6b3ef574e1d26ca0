/*
 * Shows help topics from HelpContent in a list beside an article pane, with a search box that
 * narrows the list on every edit. TopicChanged passes the selected topic to ShowTopic, which fills
 * the title, summary, sections and optional illustration. FilterTopics rebuilds the list and keeps
 * the current selection when it still matches. RenderSection builds one section's controls, and
 * LoadImage caches bitmaps by file name until OnClosed detaches the displaying controls and
 * disposes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Vault.Desktop;

public sealed partial class HelpWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Bitmaps loaded by LoadImage, keyed by asset file name with ordinal comparison; shared by the
    /// topic illustration and section screenshots and disposed only in OnClosed.
    /// </summary>
    readonly Dictionary<string, Bitmap> images =
        new Dictionary<string, Bitmap>(System.StringComparer.Ordinal);

    /// <summary>
    /// The parameterless constructor opens on the CreateVault topic.
    /// </summary>
    public HelpWindow() : this(HelpTopic.CreateVault) { }

    internal HelpWindow(HelpTopic initialTopic)
    {
        InitializeComponent();
        HelpTopics.ItemsSource = HelpContent.Topics;
        // First throws if no topic has the requested Id, so each HelpTopic passed in must exist in
        // HelpContent.Topics.
        HelpContent.Topic topic = HelpContent.Topics.First(item => item.Id == initialTopic);
        HelpTopics.SelectedItem = topic;
        HelpSearch.TextChanged += (_, _) => FilterTopics();
        // Focus and scrolling run once the window has opened, bringing the initial topic into
        // view.
        Opened += (_, _) =>
        {
            HelpTopics.Focus();
            HelpTopics.ScrollIntoView(topic);
        };
    }

    void FilterTopics()
    {
        // Splits the query on spaces and drops empty entries, so "  cloud  sync " gives ["cloud",
        // "sync"]; null text gives no terms, and with no terms All is true, so every topic stays
        // visible.
        string[] terms = HelpSearch.Text is { } searchText
            ? searchText.Split(' ',
                System.StringSplitOptions.RemoveEmptyEntries
                | System.StringSplitOptions.TrimEntries)
            : [];
        HelpContent.Topic? selected = HelpTopics.SelectedItem as HelpContent.Topic;
        HelpContent.Topic[] visible = HelpContent.Topics.Where(topic =>
        {
            // The searchable text is the title, the summary, then each section heading followed by
            // its steps, joined by newlines; captions are not searched.
            string topicText = string.Join('\n',
                topic.Sections.SelectMany(section =>
                    section.Steps.Prepend(section.Heading))
                    .Prepend(topic.Summary)
                    .Prepend(topic.Title));
            // A topic matches only if every term occurs somewhere in that text, ignoring case
            // under the current culture.
            return terms.All(term => topicText.Contains(term,
                System.StringComparison.CurrentCultureIgnoreCase));
        }).ToArray();
        HelpTopics.ItemsSource = visible;
        // Keeps the previous selection when it is still listed, otherwise selects the first match;
        // FirstOrDefault yields null on an empty list.
        HelpTopics.SelectedItem = selected is not null && visible.Contains(selected)
            ? selected : visible.FirstOrDefault();
        // With no matches ShowTopic(null) is called directly, which shows the fallback title and
        // search hint instead of an article.
        if (visible.Length == 0) ShowTopic(null);
    }

    void TopicChanged(object? sender, SelectionChangedEventArgs e)
    {
        ShowTopic(HelpTopics.SelectedItem as HelpContent.Topic);
    }

    void ShowTopic(HelpContent.Topic? topic)
    {
        TopicTitle.Text = topic?.Title ?? "Keine passenden Themen";
        TopicSummary.Text = topic?.Summary
            ?? "Versuche einen kürzeren Suchbegriff, zum Beispiel „Tresor“, „Passwort“ oder „Cloud“.";

        OpeningSection.Children.Clear();
        TopicSections.Children.Clear();
        if (topic is not null)
        {
            // Index 0 is read unconditionally, so each topic needs at least one section; the rest
            // go into TopicSections.
            OpeningSection.Children.Add(RenderSection(topic.Sections[0]));
            foreach (HelpContent.Section section in topic.Sections.Skip(1))
                TopicSections.Children.Add(RenderSection(section));
        }

        OpeningSection.IsVisible = topic is not null;
        // TopicSections stays hidden when the topic has a single section or no topic is shown.
        TopicSections.IsVisible = TopicSections.Children.Count > 0;

        // The illustration appears only when the topic names an image, and its caption doubles as
        // the image's accessible name.
        TopicImage.Source = topic?.Image is { } imageName ? LoadImage(imageName) : null;
        TopicCaption.Text = topic?.Caption;
        TopicIllustration.IsVisible = TopicImage.Source is not null;
        Avalonia.Automation.AutomationProperties.SetName(TopicImage,
            topic?.Caption);
        // Scrolls the article back to the top for each newly shown topic.
        HelpArticle.Offset = new Avalonia.Vector();
    }

    StackPanel RenderSection(HelpContent.Section section)
    {
        StackPanel box = new() { Spacing = 8 };
        box.Children.Add(new TextBlock
        {
            Text = section.Heading,
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        // Long steps wrap inside the content column; each step stays a
        // separately selectable block for copying.
        for (int i = 0; i < section.Steps.Length; i++)
        {
            SelectableTextBlock step = new()
            {
                Text = section.Steps[i], FontSize = 14,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            // Step text sits in the star column while the number stays in the fixed 21-wide column
            // 0, so wrapped lines stay indented past the number.
            Grid.SetColumn(step, 1);
            box.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("21,*"),
                ColumnSpacing = 5,
                Children =
                {
                    new TextBlock
                    {
                        // Numbering is 1-based: the first step shows "1.".
                        Text = $"{i + 1}.", FontSize = 14,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    step
                }
            });
        }
        if (section.Screenshot is { } shot)
        {
            Image image = new()
            {
                Source = LoadImage(shot.File), Stretch = Avalonia.Media.Stretch.Uniform,
                StretchDirection = Avalonia.Media.StretchDirection.DownOnly
            };
            Avalonia.Automation.AutomationProperties.SetName(image, shot.Caption);
            Border frame = new()
            {
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                ClipToBounds = true,
                Child = image
            };
            // Binds the border brush to the AppGlassEdge resource dynamically, so it follows
            // resource changes.
            frame[!Border.BorderBrushProperty] = new DynamicResourceExtension("AppGlassEdge");
            box.Children.Add(new StackPanel
            {
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
                Spacing = 6,
                Children =
                {
                    frame,
                    new TextBlock
                    {
                        Text = shot.Caption, FontSize = 12, Classes = { "muted" },
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            });
        }
        return box;
    }

    Bitmap LoadImage(string name)
    {
        // A cache hit returns the same Bitmap instance, so a screenshot reused across topics is
        // decoded once.
        if (images.TryGetValue(name, out Bitmap? cached)) return cached;
        using Stream stream = AssetLoader.Open(
            new System.Uri("avares://Belrenix/Assets/Help/" + name));
        Bitmap bitmap = new(stream);
        // The bitmap is cached before it is returned, so later calls for the same name reuse it.
        images.Add(name, bitmap);
        return bitmap;
    }

    void CloseClicked(object? sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(System.EventArgs e)
    {
        // Drop image references before releasing the cached bitmaps.
        TopicImage.Source = null;
        // Clearing the panels removes section images that still reference cached bitmaps.
        OpeningSection.Children.Clear();
        TopicSections.Children.Clear();
        // Disposal comes after every displaying control is detached, and clearing the dictionary
        // keeps disposed bitmaps from being handed out again.
        foreach (Bitmap bitmap in images.Values) bitmap.Dispose();
        images.Clear();
        base.OnClosed(e);
    }
}
