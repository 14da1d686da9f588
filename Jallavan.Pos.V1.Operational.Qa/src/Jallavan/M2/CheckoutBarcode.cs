/*
 * Maps a scanned barcode to a product, checking package barcodes first. A package match gives its
 * pack quantity (at least 1) and true, a unit match gives 1 and false, and no match gives null.
 */
using DorleNix;

namespace Jallavan.M2;

internal static class CheckoutBarcode
{
    internal static (Product Product, int Quantity, bool IsPackage)? Resolve(
        string barcode, IReadOnlyDictionary<string, Product> units, IReadOnlyDictionary<string, Product> packages)
    {
        if (packages.TryGetValue(barcode, out var package))
            return (package, Math.Max(1, package.PackageQuantity), true);
        return units.TryGetValue(barcode, out var product) ? (product, 1, false) : null;
    }
}
