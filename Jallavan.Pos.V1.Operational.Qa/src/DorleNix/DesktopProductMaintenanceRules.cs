/*
 * Filters and ranks products for a browser list, builds a JSON fingerprint of a product's fields
 * for comparing versions, and checks whether a save time is recent. Select first applies the text
 * query and category groups, then ranks by exact barcode match, sold quantity, name and EAN. Sold
 * quantity comes either from each product's own SoldQuantity or from totals summed over the given
 * sales.
 */
namespace DorleNix;

public sealed class RecentProductEdit
{
    public string Ean { get; set; } = "";
    public DateTime SavedUtc { get; set; }
}

public static class ProductBrowserRules
{
    /// <summary>
    /// Only these fields, in this order, go into the string, so a change to any other property
    /// leaves the fingerprint unchanged.
    /// </summary>
    public static string Fingerprint(Product p) => System.Text.Json.JsonSerializer.Serialize(new
    {
        p.Ean,
        p.Name,
        p.Price,
        p.Category,
        p.Amount,
        p.Unit,
        p.Stock,
        p.HasDrs,
        p.WebshopEnabled,
        p.WebshopCategories,
        p.PackageQuantity,
        p.DrsQuantity,
        p.PackageEan,
        p.IsDeleted,
        p.ImagePath,
        p.ImageHash
    });

    /// <summary>
    /// Example: saved 9 minutes before now gives true; exactly 10 minutes, or saved after now,
    /// gives false.
    /// </summary>
    public static bool Recent(DateTime saved, DateTime now) =>
        saved <= now && now - saved < TimeSpan.FromMinutes(10);

    public static List<Product> Select(
        IEnumerable<Product> products,
        IEnumerable<SaleRecord> sales,
        ISet<string> groups,
        string query,
        bool useSoldQuantity = false)
    {
        // An empty group set means no category filter.
        var searched = products
            .Where(p => ProductDisplayRules.Matches(p, query) &&
                        (groups.Count == 0 || groups.Contains(p.Category)))
            .ToList();

        if (useSoldQuantity)
        {
            return searched
                .OrderByDescending(p => !string.IsNullOrWhiteSpace(query) &&
                                        ProductDisplayRules.ExactBarcode(p, query.Trim()))
                .ThenByDescending(p => p.SoldQuantity)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(p => p.Ean)
                .Take(groups.Count > 0 && string.IsNullOrWhiteSpace(query)
                    ? int.MaxValue
                    : 300)
                .ToList();
        }

        // Group browsing without a query skips ranking and keeps input order.
        if (groups.Count > 0 && string.IsNullOrWhiteSpace(query))
            return searched;

        // Products absent from sales rank with a total of 0; DRS lines are excluded.
        var totals = sales.SelectMany(s => s.Lines)
            .Where(l => !l.IsDrs)
            .GroupBy(l => l.Ean)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.EffectiveQuantity));

        return searched
            .OrderByDescending(p => !string.IsNullOrWhiteSpace(query) && ProductDisplayRules.ExactBarcode(p, query.Trim()))
            .ThenByDescending(p => totals.GetValueOrDefault(p.Ean))
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.Ean)
            .Take(300)
            .ToList();
    }
}
