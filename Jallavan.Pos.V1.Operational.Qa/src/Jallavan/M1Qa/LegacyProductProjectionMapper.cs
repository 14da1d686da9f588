/*
 * Checks one product record against its identity, scope and proofs, then turns it into a legacy
 * product plus a projection that carries the values the legacy shape has no field for. The checks
 * run in a fixed order before any object is built, and each one is paired with its own reason
 * code. Known is used for missing facts, with codes such as UNRESOLVED, MISSING or UNVERIFIED.
 * Require is used for values that are present but invalid or conflicting.
 */
using DorleNix;
using System;
using System.Linq;
using Jallavan.Application;

namespace Jallavan.M1Qa;

public static class LegacyProductProjectionMapper
{
    public static Projection Map(Scope scope, Input x)
    {
        // VatRate is bounded to 0 through maxVatRate, so a rate of 0.27 passes and 27 fails.
        const int maxVatRate = 1; var id = x.Identity; var p = x.Product;
        Guards.Require(scope.Currency == "HUF", "CURRENCY_NOT_LEGACY_REPRESENTABLE");
        Guards.Require(id.TenantId == scope.TenantId && id.ProductId == p.ProductId, "PRODUCT_IDENTITY_CONFLICT");
        // The crosswalk is checked with this single identity and no links, and it must report zero
        // problems.
        Guards.Require(LegacyIdentityCrosswalk.Validate(scope, new[] { id }, Array.Empty<IdentityLink>()).Count == 0, "INVALID_CROSSWALK");
        // All five proofs are checked against the scope, each under its own label.
        Guards.Evidence(scope, x.PriceProof, "PRICE"); Guards.Evidence(scope, x.VatProof, "VAT"); Guards.Evidence(scope, x.DrsProof, "DRS"); Guards.Evidence(scope, x.StockProof, "STOCK"); Guards.Evidence(scope, x.MetadataProof, "METADATA");
        Guards.Known(p.TaxClassId != null && p.TaxClassId != Guid.Empty && p.VatRate != null, "VAT_UNRESOLVED"); Guards.Require(p.VatRate >= 0 && p.VatRate <= maxVatRate, "INVALID_PRICE_OR_VAT");
        Guards.Require(p.Version > 0 && !string.IsNullOrWhiteSpace(p.Name) && p.Amount > 0 && !string.IsNullOrWhiteSpace(p.Unit), "INVALID_PRODUCT_METADATA");
        // Without a package EAN, PackageQuantity may be null or 1. With one, it must equal the
        // identity's multiplier, for example 6 for a six-pack.
        Guards.Require(p.Ean == id.Ean && p.PackageEan == id.PackageEan && (id.PackageEan == null ? p.PackageQuantity == null || p.PackageQuantity == 1 : p.PackageQuantity == id.PackageMultiplier), "BARCODE_FIELDS_CONFLICT");
        Guards.Known(p.Barcodes != null, "BARCODE_BINDINGS_MISSING"); var bindings = p.Barcodes!;
        // There must be exactly one binding, or two when a package EAN exists. Exactly one of them
        // must be the searchable UNIT binding for the identity EAN with multiplier 1.
        Guards.Require(bindings.Count == (id.PackageEan == null ? 1 : 2) && bindings.Count(b => b.Value == id.Ean && b.Role == "UNIT" && b.Multiplier == 1 && b.Searchable) == 1, "BARCODE_BINDINGS_AMBIGUOUS_OR_UNSUPPORTED");
        if (id.PackageEan != null) Guards.Require(bindings.Count(b => b.Value == id.PackageEan && b.Role == "PACKAGE" && b.Multiplier == id.PackageMultiplier && b.Searchable) == 1, "PACKAGE_BINDING_CONFLICT");
        // The SignedWhole result is used for both Stock and SyncedStock below.
        Guards.Known(x.Stock != null, "STOCK_UNRESOLVED"); var stock = Guards.SignedWhole(x.Stock!.Value, "STOCK");
        Guards.Known(x.Available != null && x.WebshopEnabled != null && x.Category != null && x.WooCategories != null, "COMMERCIAL_METADATA_UNRESOLVED");
        Guards.Require(!string.IsNullOrWhiteSpace(x.Category) && x.WooCategories!.All(c=>!string.IsNullOrWhiteSpace(c)), "INVALID_CATEGORY");
        Guards.Known(x.DrsFee != null, "DRS_FEE_UNRESOLVED");
        // For DRS products, the per-unit deposit quantity must be a whole number of at least 1, so
        // multiplier 6 times 1 gives a whole 6 before the int cast. For non-DRS products, the fee
        // and quantity must be zero, the name must not contain "DRS" in any case, and DrsQuantity
        // is later set to 1.
        if (p.DrsApplicable) { Guards.Known(p.DrsConfigurationId != null && p.DrsConfigurationId != Guid.Empty, "DRS_CONFIG_UNRESOLVED"); Guards.Require(x.DrsFee >= 0 && p.DrsQuantityPerMerchandiseUnit >= 1 && p.DrsQuantityPerMerchandiseUnit == decimal.Truncate(p.DrsQuantityPerMerchandiseUnit), "LEGACY_DRS_PARITY_UNSUPPORTED"); }
        else { Guards.Require(x.DrsFee == 0 && p.DrsQuantityPerMerchandiseUnit == 0, "DRS_OFF_CONFLICT"); Guards.Require(!p.Name.Contains("DRS", StringComparison.OrdinalIgnoreCase), "LEGACY_NAME_INFERRED_DRS_CONFLICT"); }
        Guards.Known(x.ReferenceCoverageConfirmed, "IMAGE_WOO_REFERENCE_COVERAGE_UNVERIFIED");
        Guards.Require(x.WooProductId == null || !string.IsNullOrWhiteSpace(x.WooProductId), "INVALID_WOO_REFERENCE");
        Guards.Require(p.ImageReference == null || !string.IsNullOrWhiteSpace(p.ImageReference), "INVALID_IMAGE_REFERENCE");
        // An image reference needs both a legacy path and a hash. Without a reference, both
        // default to empty strings.
        Guards.Known(p.ImageReference == null || !string.IsNullOrWhiteSpace(x.LegacyImagePath), "IMAGE_CACHE_MAPPING_UNRESOLVED");
        Guards.Known(p.ImageReference == null || !string.IsNullOrWhiteSpace(x.LegacyImageHash), "IMAGE_HASH_MAPPING_UNRESOLVED");
        // PackageQuantity comes from the identity's package multiplier and DrsQuantity, the deposit
        // count of one package, from that multiplier times the validated per-unit deposit quantity,
        // and a missing package barcode becomes an empty string rather than null.
        var add = new Product { Version = p.Version, Ean = id.Ean, PackageEan = id.PackageEan ?? "", PackageQuantity = (int)id.PackageMultiplier, Name = p.Name, Price = p.SellingPriceBrutto, Category = x.Category!, Amount = p.Amount, Unit = p.Unit, Stock = stock, SyncedStock = stock, HasDrs = p.DrsApplicable, DrsQuantity = p.DrsApplicable ? (int)(id.PackageMultiplier * p.DrsQuantityPerMerchandiseUnit) : 1, WebshopEnabled = x.WebshopEnabled!.Value, WebshopCategories = x.WooCategories!.ToList(), ImagePath = x.LegacyImagePath ?? "", ImageHash = x.LegacyImageHash ?? "", IsDeleted = !x.Available!.Value, IsLocal = false };
        // Tax class and VAT rate were checked as non-null above, so the Value reads here are
        // guarded.
        return new(id, add, p.TaxClassId!.Value, p.VatRate!.Value, p.DrsConfigurationId, p.ImageReference, x.WooProductId, p.AgeRestricted);
    }
}
