/*
 * Holds the summary figures of a catalog import dry run in one positional record with init-only
 * properties: the source's identity and hash, row and barcode counts, distributions keyed by
 * barcode length, unit or classification, planned creation and reuse counts, and warnings and
 * errors. It has no behavior of its own, and every value is supplied through the constructor.
 */
using System.Text;

namespace Jallavan.Application;

/// <summary>
/// Generated record equality compares the dictionary and list members with their own Equals. For
/// Dictionary and List that means reference equality, so two reports with equal contents but
/// separate collection instances are not equal.
/// </summary>
public sealed record CatalogDryRunReport(
    string DatasetReference,
    string Sha256,
    string Format,
    string Encoding,
    int TotalSourceRows,
    int SuccessfullyParsedRows,
    int RejectedRows,
    int BlankBarcodeRows,
    int DistinctBarcodes,
    int LeadingZeroBarcodes,
    int NonNumericBarcodes,
    IReadOnlyDictionary<int, int> BarcodeLengthDistribution,
    int ExactDuplicateRows,
    int ExactDuplicateGroups,
    int ConflictingBarcodeGroups,
    int MalformedRows,
    int MissingNameRows,
    int MissingAmountRows,
    int MissingUnitRows,
    int DrsEvidenceRows,
    int AgeRestrictionEvidenceRows,
    int BrandRows,
    int ManufacturerRows,
    int PlaceholderRows,
    int NormalizationChanges,
    IReadOnlyDictionary<string, int> UnitDistribution,
    IReadOnlyDictionary<string, int> SourceClassificationDistribution,
    IReadOnlyList<decimal> SourceVatRatesDetected,
    IReadOnlyDictionary<string, int> CommercialFieldsDetectedButExcluded,
    int GlobalProductsPlannedForCreation,
    int ExistingGlobalProductsPlannedForReuse,
    int ObservationsPlanned,
    int UnresolvedCandidates,
    int TenantProductsToCreate,
    int SellingPricesToImport,
    int PurchaseCostsToImport,
    int StockValuesToImport,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);
