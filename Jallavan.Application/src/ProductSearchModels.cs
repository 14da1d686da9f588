using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Query is matched as an exact barcode first, then as a product id, then as text in the name or
/// display code, within one tenant.
/// </summary>
public sealed record ProductSearchRequest(Guid TenantId, string Query);
/// <summary>
/// One search hit. MatchedBarcode and its type and multiplier are null when the product has no
/// barcode.
/// </summary>
public sealed record ProductSearchItem(
    Guid ProductId,
    string DisplayName,
    string? DisplayCode,
    decimal SellingPriceBrutto,
    string Currency,
    string? MatchedBarcode,
    BarcodeType? MatchedBarcodeType,
    decimal? MatchedBarcodeMultiplier,
    Guid? TaxClassId,
    decimal? TaxRate,
    bool AgeRestricted,
    bool DrsApplicable,
    long Version);
