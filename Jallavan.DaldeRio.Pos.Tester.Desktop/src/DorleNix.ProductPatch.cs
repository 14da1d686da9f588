/*
 * Turns a Product into a dictionary of JSON values keyed by camelCase field names, and returns the
 * fields whose values differ between two such dictionaries. Values normalizes before comparing:
 * categories are sorted ordinally, a blank package EAN becomes null, and package quantity appears
 * only with an EAN and above 1. DRS quantity is raised to at least 1 and stock to at least 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DorleNix;

/// Canonical catalogue comparison. Every camelCase API field is compared as an
/// individual property.
public static class ProductPatch
{
    public static Dictionary<string, JsonElement> Values(Product p) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(new {
        name = p.Name, price = p.Price, category = p.Category, webshopPrice = p.Amount, unit = p.Unit,
        drsEligible = p.HasDrs, webshopVisible = p.WebshopEnabled,
        salesCategories = p.WebshopCategories.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
        packageEan = string.IsNullOrWhiteSpace(p.PackageEan) ? null : p.PackageEan,
        packageQuantity = !string.IsNullOrWhiteSpace(p.PackageEan) && p.PackageQuantity > 1 ? p.PackageQuantity : (int?)null,
        drsQuantity = Math.Max(1, p.DrsQuantity), stock = Math.Max(0, p.Stock), imageHash = p.ImageHash
    }, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)!;

    /// <summary>
    /// Compares the text form of each element, not a parsed value.
    /// </summary>
    public static bool Equal(JsonElement a, JsonElement b) => a.ToString() == b.ToString();

    /// <summary>
    /// Returns keys that are new or changed in after. Keys present only in before are not reported.
    /// </summary>
    public static Dictionary<string, JsonElement> Diff(Dictionary<string, JsonElement> before, Dictionary<string, JsonElement> after) =>
        after.Where(x => !before.TryGetValue(x.Key, out var old) || !Equal(old, x.Value)).ToDictionary(x => x.Key, x => x.Value);
}
