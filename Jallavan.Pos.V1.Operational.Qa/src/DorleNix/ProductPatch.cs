/*
 * Snapshots a product's editable fields as named JSON values and diffs two snapshots. Values
 * normalizes first: webshop categories are sorted ordinally, package and DRS quantities are at
 * least 1, and stock is at least 0. Inputs that differ only in those respects therefore yield
 * equal snapshots.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DorleNix;

public static class ProductPatch
{
    public static Dictionary<string, JsonElement> Values(Product p) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
        JsonSerializer.Serialize(new
        {
            name = p.Name, price = p.Price, category = p.Category, amount = p.Amount, unit = p.Unit,
            hasDrs = p.HasDrs, webshopEnabled = p.WebshopEnabled,
            webshopCategories = p.WebshopCategories.OrderBy(x => x, System.StringComparer.Ordinal).ToArray(),
            packageEan = p.PackageEan, packageQuantity = System.Math.Max(1, p.PackageQuantity),
            drsQuantity = System.Math.Max(1, p.DrsQuantity), stock = System.Math.Max(0, p.Stock),
            imageHash = p.ImageHash
        }))!;
    /// <summary>
    /// Compares by textual form, so a value is equal only when it serializes identically.
    /// </summary>
    public static bool Equal(JsonElement a, JsonElement b) => a.ToString() == b.ToString();
    /// <summary>
    /// Reports keys that are new or changed in after. A key present only in before is not reported,
    /// e.g. before {a:1,b:2} and after {a:1,b:3} give {b:3}.
    /// </summary>
    public static Dictionary<string, JsonElement> Diff(Dictionary<string, JsonElement> before,
        Dictionary<string, JsonElement> after) => after.Where(x => !before.TryGetValue(x.Key, out var a) || !Equal(a, x.Value))
            .ToDictionary(x => x.Key, x => x.Value);
}
