/*
 * Decides which products match a search query and which count as age-restricted, and supplies the
 * round 18+ marker shown for them. IsAdult applies the category test to a product's main category
 * and to each of its webshop categories.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.Application;
namespace DorleNix;

public static class ProductDisplayRules
{
    public static bool Matches(Product product, string query)
    {
        // Trimming first makes an all-space query empty, so it lists every product that is not
        // deleted. Deleted products never match, and barcodes are searched only where Searchable
        // is set.
        query = query.Trim();
        return !product.IsDeleted && (query.Length == 0
            || product.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || product.AuthorityName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || product.Ean.Contains(query, StringComparison.OrdinalIgnoreCase)
            || product.Barcodes.Any(x => x.Searchable && x.Value.Contains(query, StringComparison.OrdinalIgnoreCase)));
    }
    public static bool IsAdultCategory(string category)
    {
        // Decomposes accented letters, drops the combining marks and keeps only letters and
        // digits, so accents, spaces and punctuation are ignored: "Rövid ital" folds to
        // "Rovidital", then to "rovidital", which is in the list.
        string folded = new(category.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)).ToArray());
        folded = folded.ToLowerInvariant();
        return folded is "alkohol" or "pezsgok" or "sor" or "bor" or "sorok" or "borok" or "rovidital" or "roviditalok" or "energiaital" or "pezsgo" or "energiaitalok";
    }
    public static bool IsAdult(Product p) => IsAdultCategory(p.Category) || p.WebshopCategories.Any(IsAdultCategory);
}
public sealed class AgeInfoBadge : Border
{
    public AgeInfoBadge()
    {
        // A 34 by 34 box with a corner radius of half its side renders as a circle.
        Width = 34; Height = 34; CornerRadius = new CornerRadius(17); BorderThickness = new Thickness(2);
        BorderBrush = Brushes.Firebrick; Background = Brushes.White; HorizontalAlignment = HorizontalAlignment.Center; VerticalAlignment = VerticalAlignment.Center;
        Child = new TextBlock { Text = "18+", Foreground = Brushes.Firebrick, FontWeight = FontWeights.Bold, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }
}
