using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Vault.Desktop;

namespace Vault.Tests.Desktop;

public class BoardJobTests
{
    [AvaloniaFact]
    public async Task AddsRenamesAndDeletesACategory()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        await h.Click(WindowHarness.Button(w, "+ Kategorie"), () => w.OwnedWindows.Count == 1);
        WindowHarness.All<TextBox>(await h.Owned())[0].Text = "Privat";
        // Saving selects the new category, so the next entry lands in it.
        await h.Press("Speichern", () => h.Category == "Privat");
        WindowHarness.Choose(w.NewEntryMenu.ItemsSource, "Webseite");
        w.EntryTitle.Text = "Konto";
        await h.Click(w.SaveEntry, () => h.Titles.SequenceEqual(["Konto"]));

        // The "…" flyout holds the category tools; its items are read once and used for both
        // rename and delete.
        var tools = ((MenuFlyout)WindowHarness.Button(w, "…").Flyout!).Items;
        WindowHarness.Choose(tools, "Umbenennen…");
        WindowHarness.All<TextBox>(await h.Owned())[0].Text = "Familie";
        await h.Press("Speichern", () => h.Category == "Familie");
        Assert.DoesNotContain("Privat", h.Categories);

        WindowHarness.Choose(tools, "Löschen…");
        // Deleting the category keeps the entry, which then shows under "Ohne Kategorie".
        await h.Press("Löschen", () => h.Category == "Ohne Kategorie");
        Assert.DoesNotContain("Familie", h.Categories);
        Assert.Equal(["Konto"], h.Titles);
    }

    [AvaloniaFact]
    public async Task KeepsAFavouriteCardsPlaceSizeAndColour()
    {
        using var h = await WindowHarness.CreateAsync();
        var w = h.Window;
        // Index 0 is the favourites board.
        w.CategoryList.SelectedIndex = 0;
        Assert.Equal("Favoriten", h.Category);
        WindowHarness.Choose(((MenuFlyout)w.NewFavorite.Flyout!).ItemsSource, "Webseite");
        w.EntryTitle.Text = "Karte";
        await h.Click(w.SaveEntry, () => h.Titles.SequenceEqual(["Karte"]));
        await h.Click(w.BackToFavorites, () => w.FavoriteBoard.Children.Count == 1);
        var card = (FavoriteCard)w.FavoriteBoard.Children[0];

        // A right-arrow key on the move grip shifts the card, which ends at X 16.
        await h.Saved(() => card.MoveGrip.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Right }));
        w.UpdateLayout();
        // The drag starts 14,14 inside the resize grip and moves by 60,40.
        var grip = card.ResizeGrip.TranslatePoint(new Point(14, 14), w)!.Value;
        await h.Saved(() =>
        {
            w.MouseDown(grip, MouseButton.Left);
            w.MouseMove(grip + new Point(60, 40));
            w.MouseUp(grip + new Point(60, 40), MouseButton.Left);
        });
        var blue = WindowHarness.All<Button>((Control)((Flyout)card.CustomizeCard.Flyout!).Content!)
            .First(button => WindowHarness.All<TextBlock>(button).Any(text => text.Text == "Blau"));
        await h.Saved(() => blue.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)));
        // These values are captured before relocking so they can be compared after reopening.
        var (place, width, height, paper) = (card.BoardPosition, card.Width, card.Height, card.Paper.Background);

        await h.LockAndOpenAsync();
        w.CategoryList.SelectedIndex = 0;
        card = (FavoriteCard)w.FavoriteBoard.Children.Single();
        Assert.Equal(16, place!.X);
        Assert.Equal(place, card.BoardPosition);
        Assert.Equal((width, height), (card.Width, card.Height));
        // The width grows by exactly the 60 of the drag.
        Assert.Equal(Vault.Core.FavoriteCardAppearance.Default.Width + 60, width);
        Assert.Equal(paper, card.Paper.Background);
        // The card uses the very brush instance of the Blau swatch.
        Assert.Same(WindowHarness.All<Border>(blue)[0].Background, card.Paper.Background);
    }
}
