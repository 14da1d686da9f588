/*
 * Reads a product's barcode bindings to find its one package barcode, and rebuilds the full
 * binding list when the product is saved. Inspect keeps bindings with a PACK, CASE or PACKAGE
 * role, a non-blank value and a multiplier above 1, and merges duplicates by trimmed value. If
 * none qualify, it falls back to the legacy barcode and quantity, then reports None, Single or
 * Ambiguous. BuildBindings takes the projection Inspect produced when the product was opened and
 * refuses to save Ambiguous products. It replaces only the UNIT and package rows and keeps every
 * other row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavan.Application;

namespace DorleNix;

/// <summary>
/// Preserved holds the merged package bindings that were found; it is empty for None and has two or
/// more entries for Ambiguous.
/// </summary>
internal sealed record ProductPackageProjection(ProductPackageState State, string? Barcode, decimal? Quantity, string Role, IReadOnlyList<ProductBarcodeBinding> Preserved)
{
    public bool Enabled => State == ProductPackageState.Single;
}

internal static class ProductPackageMapping
{
    /// <summary>
    /// The comparison ignores case, so "pack" and "Case" count as package roles; any other role
    /// does not.
    /// </summary>
    private static bool IsPackageRole(string role) =>
        role.Equals("PACK", StringComparison.OrdinalIgnoreCase) ||
        role.Equals("CASE", StringComparison.OrdinalIgnoreCase) ||
        role.Equals("PACKAGE", StringComparison.OrdinalIgnoreCase);

    public static ProductPackageProjection Inspect(IEnumerable<ProductBarcodeBinding> bindings, string? legacyBarcode = null, decimal? legacyQuantity = null)
    {
        // Identical package EANs collapse into one binding.
        var packages = (bindings ?? Array.Empty<ProductBarcodeBinding>())
            .Where(x => IsPackageRole(x.Role) && !string.IsNullOrWhiteSpace(x.Value) && x.Multiplier > 1m)
            .GroupBy(x => x.Value.Trim(), StringComparer.Ordinal)
            .Select(x => x.First() with { Value = x.Key })
            .ToList();
        // The legacy pair is used only when no binding qualified, for example legacy " 123" with
        // quantity 6 becomes ("123", "PACK", 6).
        if (packages.Count == 0 && !string.IsNullOrWhiteSpace(legacyBarcode) && legacyQuantity is > 1m)
            packages.Add(new ProductBarcodeBinding(legacyBarcode.Trim(), "PACK", legacyQuantity.Value, true));
        // Ambiguous gives no barcode, no quantity and an empty role, so no single package can be
        // shown for editing.
        return packages.Count switch
        {
            0 => new ProductPackageProjection(ProductPackageState.None, null, null, "PACK", Array.Empty<ProductBarcodeBinding>()),
            1 => new ProductPackageProjection(ProductPackageState.Single, packages[0].Value, packages[0].Multiplier, packages[0].Role.ToUpperInvariant(), packages),
            _ => new ProductPackageProjection(ProductPackageState.Ambiguous, null, null, "", packages)
        };
    }

    /// <summary>Builds the complete, validated binding set. Package controls may
    /// only describe UNIT plus one PACK/CASE. Multiple legacy case/pack/advanced
    /// rows are never guessed or discarded.</summary>
    public static IReadOnlyList<ProductBarcodeBinding> BuildBindings(string unitBarcode, IEnumerable<ProductBarcodeBinding>? existing, bool enabled, string? packageBarcode, decimal? packageQuantity, ProductPackageProjection opened)
    {
        // The check below uses "greater than", so 1 itself is rejected.
        const decimal minimumPackQuantity = 1m;
        if (opened.State == ProductPackageState.Ambiguous)
            throw new InvalidOperationException("LEGACY_MULTIPLE_PACKAGE_MAPPINGS_REQUIRE_ADVANCED_HANDLING");
        // Replace only UNIT and package rows. EAN, INBOUND and unknown legacy rows survive a simple save.
        var bindings = (existing ?? Array.Empty<ProductBarcodeBinding>())
            .Where(x => !x.Role.Equals("UNIT", StringComparison.OrdinalIgnoreCase) && !IsPackageRole(x.Role))
            .ToList();
        // The UNIT row always comes first, trimmed, with multiplier 1.
        bindings.Insert(0, new ProductBarcodeBinding(unitBarcode.Trim(), "UNIT", 1m, true));
        if (enabled)
        {
            if (string.IsNullOrWhiteSpace(packageBarcode)) throw new InvalidOperationException("PACKAGE_BARCODE_REQUIRED");
            // A quantity of 6 passes; 1 fails the "greater than 1" test; 2.5 fails because it
            // truncates to 2; null fails the pattern.
            if (packageQuantity is not > minimumPackQuantity || decimal.Truncate(packageQuantity.Value) != packageQuantity.Value)
                throw new InvalidOperationException("PACKAGE_QUANTITY_MUST_BE_INTEGER_GREATER_THAN_ONE");
            // A Single projection keeps its original role, so a CASE stays CASE; otherwise the new
            // row is PACK.
            bindings.Add(new ProductBarcodeBinding(packageBarcode.Trim(), opened.State == ProductPackageState.Single ? opened.Role : "PACK", packageQuantity.Value, true));
        }
        // This is an ordinal, case-sensitive check across all rows, for example a package barcode
        // that equals the unit barcode or a kept EAN row.
        if (bindings.GroupBy(x => x.Value, StringComparer.Ordinal).Any(x => x.Count() > 1))
            throw new InvalidOperationException("BARCODE_DUPLICATE_WITHIN_PRODUCT");
        return bindings;
    }
}
