/*
 * Saves the catalogue/cart split as the catalogue's share of the total width, in a JSON file next
 * to the categories file. The saved value is restored at startup only when it is finite and
 * between 0.2 and 0.8. The category button for the selected category is highlighted, and keyboard
 * focus returns to the search button after splitter drags and keypad category clicks.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Jallavan.M2;

namespace DorleNix;

/// <summary>
/// Cart/catalogue splitter persistence and category button presentation.
/// </summary>
public partial class MainWindow
{
    private string CheckoutLayoutPath
        => Path.Combine(Path.GetDirectoryName(_storage.CategoriesPath)!, "checkout-layout.json");

    private void RestoreCheckoutLayout()
    {
        try
        {
            if (!File.Exists(CheckoutLayoutPath)) return;
            var layout = JsonSerializer.Deserialize<CheckoutLayout>(File.ReadAllText(CheckoutLayoutPath));
            // A missing file, a null result or a non-finite fraction leaves the default widths.
            if (layout is null || !double.IsFinite(layout.CatalogueFraction)) return;
            var fraction = layout.CatalogueFraction;
            if (fraction is < 0.2 or > 0.8) return;
            // The columns use star widths, so a fraction of 0.65 gives the catalogue 0.65* and the
            // cart 0.35*.
            CataloguePaneColumn.Width = new GridLength(layout.CatalogueFraction, GridUnitType.Star);
            CartPaneColumn.Width = new GridLength(1 - layout.CatalogueFraction, GridUnitType.Star);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only IO, access and JSON errors are logged here; other exceptions propagate.
            Smoke.Event("CHECKOUT_LAYOUT_PREFERENCE_UNAVAILABLE", ex.GetType().Name);
        }
    }

    private void CartPaneSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Example: a catalogue of 900 out of 1000 gives 0.9, which is clamped and saved as 0.8.
        var panes = CataloguePaneColumn.ActualWidth + CartPaneColumn.ActualWidth;
        // A zero total width is skipped, so the ratio never divides by zero.
        if (panes > 0)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CheckoutLayoutPath)!);
                File.WriteAllText(
                    CheckoutLayoutPath,
                    JsonSerializer.Serialize(new CheckoutLayout(Math.Clamp(CataloguePaneColumn.ActualWidth / panes, 0.2, 0.8))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Smoke.Event("CHECKOUT_LAYOUT_PREFERENCE_NOT_SAVED", ex.GetType().Name);
            }
        }

        Keyboard.Focus(SearchOpenButton);
    }

    private void CataloguePane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    private void CategoryButton_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // The button's Tag is compared as a string with the current category.
        var selected = button.Tag?.ToString() == _category;
        button.Background = PosDesign.Brush(selected ? "#263F56" : "#202C39");
        button.BorderBrush = PosDesign.Brush(selected ? "#8AC7FF" : "#354355");
    }

    private void RefreshCategoryPresentation()
    {
        // Only containers that have been generated and whose first visual child is a Button are
        // restyled, reusing the Loaded handler.
        foreach (var item in CategoryList.Items)
            if (CategoryList.ItemContainerGenerator.ContainerFromItem(item) is ContentPresenter presenter
                && VisualTreeHelper.GetChildrenCount(presenter) > 0
                && VisualTreeHelper.GetChild(presenter, 0) is Button button)
                CategoryButton_Loaded(button, new RoutedEventArgs());
    }

    private void KeypadCategory_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is parsed as a Key name; a missing or invalid tag adds nothing.
        if (sender is Button button && Enum.TryParse<Key>(button.Tag?.ToString(), out var key))
            TryAddOpenCategory(ShortcutCategory(key));
        Keyboard.Focus(SearchOpenButton);
    }
}
