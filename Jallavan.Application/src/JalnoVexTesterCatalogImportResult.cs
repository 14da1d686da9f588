/*
 * Immutable summary of one catalog import: source-row, product and stock-row counts, a mapping
 * count, a Replayed flag, and both hash strings.
 */
namespace Jallavan.Application;

public sealed record JalnoVexTesterCatalogImportResult(
    int SourceRows,
    int ImportedProducts,
    int ReusedProducts,
    int ExcludedNonMerchandiseRows,
    int CategoryCount,
    int DrsProductCount,
    int AgeRestrictedProductCount,
    int PositiveStockRows,
    int ZeroStockRows,
    int NegativeSourceStockRows,
    int MissingSourceStockRows,
    int SourceMappings,
    bool Replayed,
    string CatalogSha256,
    string StockSha256);
