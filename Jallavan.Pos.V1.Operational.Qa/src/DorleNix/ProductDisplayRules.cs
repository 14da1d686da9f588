/*
 * Text rules for product lookup and age restriction: exact and substring matching on names and
 * barcodes, and category-name normalization that decides which products count as adult-only.
 * AgeInfoBadge is a fixed 34×34 circular "18+" marker in fixed colours.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleNix;

public static class ProductDisplayRules
{
    // Exact barcode keeps printed sub-case works distinct from generic substring
    // search. Diacritics are deliberately ignored because cashiers rarely key them.
    public static bool ExactBarcode(Product product, string query) =>
        product.Ean.Equals(query, StringComparison.OrdinalIgnoreCase) ||
        product.PackageEan.Equals(query, StringComparison.OrdinalIgnoreCase) ||
        product.SearchBarcodes.Any(code => code.Equals(query, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Deleted products never match, and a blank query matches every other product. Name matching
    /// ignores case and accents, e.g. "kave" finds "Kávé", while barcodes use ordinal
    /// case-insensitive substrings.
    /// </summary>
    public static bool Matches(Product product, string query)
    {
        query = query.Trim();
        return !product.IsDeleted && (query.Length == 0 ||
            CultureInfo.InvariantCulture.CompareInfo.IndexOf(product.Name, query,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
            product.Ean.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            product.PackageEan.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            product.SearchBarcodes.Any(code => code.Contains(query, StringComparison.OrdinalIgnoreCase)));
    }

    public static bool IsAdultCategory(string category) =>
        CategoryKey(category) is "alkohol" or "pezsgok" or "sor" or "bor" or "sorok" or "borok" or
            "rovidital" or "roviditalok" or "energiaital" or "pezsgo" or "energiaitalok";

    /// <summary>
    /// Example: "01 Sörök" is decomposed so ö becomes o plus a combining mark. Marks and the space
    /// are dropped, giving "01Sorok", then "01sorok", and finally "sorok" once the leading digits
    /// are trimmed.
    /// </summary>
    private static string CategoryKey(string category) => new string(
        category.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
            .ToArray())
        .ToLowerInvariant().TrimStart("0123456789".ToCharArray());

    /// <summary>
    /// Only the text before the first " [" counts, e.g. "Üdítő [3]" gives "udito".
    /// </summary>
    public static bool AllowsAgeFlag(string category) =>
        CategoryKey(category.Split(" [", 2)[0]) is "udito" or "uditok" or "alkohol";

    /// <summary>
    /// A non-null central flag overrides the category checks both ways. Only when it is null do the
    /// main category and the webshop categories decide.
    /// </summary>
    public static bool IsAdult(Product p) => p.CentralAgeRestricted ?? (IsAdultCategory(p.Category) ||
        p.WebshopCategories.Any(IsAdultCategory));
}

public sealed class AgeInfoBadge : Border
{
    public AgeInfoBadge()
    {
        Width = 34; Height = 34; CornerRadius = new(17); BorderThickness = new(2);
        BorderBrush = Brushes.Firebrick; Background = Brushes.White;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Child = new TextBlock { Text = "18+", Foreground = Brushes.Firebrick, FontWeight = FontWeights.Bold,
            FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center };
    }
}
