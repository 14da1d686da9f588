/*
 * Immutable record for one recognized line of a supplier document, carrying optional quantities,
 * net, VAT and brutto prices, lot and expiry data.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// SourceLineKey, Classification, Description, Confidence and RawEvidence are declared
/// non-nullable; every other value here may be absent.
/// </summary>
public sealed record CanonicalRecognizedLine(
    string SourceLineKey,
    ReceivingLineClassification Classification,
    string? SupplierItemCode,
    string Description,
    string? Barcode,
    decimal? SupplierQuantity,
    string? SupplierUnit,
    decimal? ExplicitMerchandiseQuantity,
    decimal? NetUnit,
    decimal? NetTotal,
    decimal? VatRate,
    decimal? VatTotal,
    decimal? BruttoUnit,
    decimal? BruttoTotal,
    decimal? SuggestedRetailBrutto,
    bool? Drs,
    string? SupplierLotNumber,
    DateOnly? ExpiryDate,
    decimal? LotQuantity,
    decimal Confidence,
    string RawEvidence);
