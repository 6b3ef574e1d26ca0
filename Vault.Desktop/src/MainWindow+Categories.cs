/*
 * Handles category selection while an entry draft may still be unsaved. When a draft exists, the
 * list is reverted to the previous category, the draft is resolved first, and the requested
 * category is shown only afterwards. Tapping the Favorites category while an entry detail is open
 * returns to the favorites view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Vault.Desktop;

public sealed partial class MainWindow
{
    async void CategoryChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!CanChangeEntrySelection)
            return;
        if (!HasUnsavedEntry())
        {
            RefreshEntries(null);
            return;
        }
        // The requested category is saved before the list is reverted, so it can still be applied
        // after the draft is resolved.
        var pendingCategory = CurrentCategory;
        // The refreshing flag is set only around the programmatic revert. If nothing was removed,
        // the list falls back to AllCategories.
        refreshing = true;
        CategoryList.SelectedItem = e.RemovedItems.OfType<CategoryOption>().FirstOrDefault() ?? AllCategories;
        refreshing = false;
        // The pending category is applied only when the draft was resolved and cipher is still
        // set.
        if (await ResolveEntryDraftAsync() && cipher is not null)
            RefreshLists(pendingCategory, null);
    }

    async void CategoryListTapped(object? sender, TappedEventArgs e)
    {
        // The tapped element, or its nearest ListBoxItem ancestor, must hold the Favorites
        // category. That view must also be current and an entry detail must be visible.
        if (CurrentCategory.View != EntryView.Favorites || !EntryDetail.IsVisible ||
            e.Source is not Visual source || (source as ListBoxItem ?? source.FindAncestorOfType<ListBoxItem>())?.Content
                is not CategoryOption category || category.View != EntryView.Favorites)
            return;

        await BackToFavoritesAsync();
    }
}
