/*
 * Splits each sale into per-product-group revenue with cart discounts spread across lines, plus a
 * separate deposit-fee row, then merges rows by group name and fee flag. Categories come from the
 * current product list by EAN, and GroupName falls back through open items, name matches and a
 * no-group label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleNix;

/// <summary>
/// Dashboard csoportbontás a végleges eladásokból. A DRS letéti díja külön sor, nem termékcsoport.
/// </summary>
internal static class OverviewGroupRevenue
{
    internal static GroupRevenue[] Calculate(IReadOnlyList<SaleRecord> sales, IEnumerable<Product> products)
    {
        // EAN → kategória: az eladási sor nem ezt hordozza, a mai készletből másolódik ki.
        var categories = products
            .GroupBy(p => p.Ean)
            .ToDictionary(g => g.Key, g => g.First().Category);
        // Known category names, compared case-insensitively, used only for matching lines that
        // have no EAN.
        var groupNames = products.Select(p => p.Category).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();

        var rows = new List<GroupRevenue>();
        foreach (var sale in sales)
        {
            var regular = sale.Lines.Where(l => !l.IsDrs).ToArray();
            var depositLines = sale.Lines.Where(l => l.IsDrs).ToArray();
            var depositTotal = depositLines.Sum(l => l.Total);
            var returned = sale.RoundingAdjustment ?? 0m;
            // The discount is the part of the regular lines' sum not charged: lines of 1000 and
            // 500 with a sale total of 1350 and no deposit or rounding give 1500 - 1350 = 150.
            var discount = regular.Sum(l => l.Total) - (sale.Total - depositTotal - returned);
            // Only non-return lines without their own percent discount share the discount,
            // weighted by their positive totals.
            var discountBase = regular.Where(l => !l.IsReturn && l.DiscountPercent == 0m).Sum(l => Math.Max(0m, l.Total));
            foreach (var line in regular)
            {
                var group = GroupName(line, categories, groupNames);
                // With the 150 above, the 1000 line takes 150 * 1000 / 1500 = 100 (revenue 900)
                // and the 500 line takes 50 (revenue 450); if the base is zero, nothing is taken
                // off.
                var alloc = discountBase > 0 && !line.IsReturn && line.DiscountPercent == 0m
                    ? discount * Math.Max(0m, line.Total) / discountBase
                    : 0m;
                rows.Add(new GroupRevenue(group, line.EffectiveQuantity, line.Total - alloc, false));
            }
            if (depositLines.Length > 0)
                rows.Add(new GroupRevenue("DRS", depositLines.Sum(l => l.EffectiveQuantity), depositTotal, true));
        }
        // Sorted by revenue, then quantity, both descending, with name as the final tie-break.
        return rows
            .GroupBy(r => new { r.Name, r.Fee })
            .Select(g => new GroupRevenue(g.Key.Name, g.Sum(r => r.Quantity), g.Sum(r => r.Revenue), g.Key.Fee))
            .OrderByDescending(r => r.Revenue)
            .ThenByDescending(r => r.Quantity)
            .ThenBy(r => r.Name)
            .ToArray();
    }

    private static string GroupName(CartLine line, IReadOnlyDictionary<string, string> categories, IReadOnlyCollection<string> groupNames)
    {
        if (categories.TryGetValue(line.Ean, out var category))
            return string.IsNullOrWhiteSpace(category) ? UiLanguage.Choose("Nincs csoport", "Chưa phân nhóm") : category;
        // Open items have no stock record, so each is grouped under its own line name.
        if (line.Ean.StartsWith("OPEN:", StringComparison.OrdinalIgnoreCase)) return line.Name;
        if (string.IsNullOrWhiteSpace(line.Ean))
        {
            var name = groupNames.FirstOrDefault(g => g.Equals(line.Name, StringComparison.CurrentCultureIgnoreCase));
            if (name is not null) return name;
        }
        return UiLanguage.Choose("Nincs csoport", "Chưa phân nhóm");
    }
}
