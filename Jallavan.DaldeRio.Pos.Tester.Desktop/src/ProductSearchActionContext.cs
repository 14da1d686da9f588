/*
 * Immutable snapshot tying a search query and matched barcode to one product version.
 */
namespace DorleNix;

public sealed record ProductSearchActionContext(
    Guid ProductId,
    string PrimaryBarcode,
    string Query,
    string MatchedBarcode,
    string BarcodeRole,
    decimal BarcodeMultiplier,
    long ProductVersion);
