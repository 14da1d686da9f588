/*
 * Immutable positional record that reports the resulting product, category and subcategory ids,
 * SKU, price, quantity and a Replayed flag.
 */
namespace Jallavan.Application;

public sealed record TesterCatalogProvisioningResult(
    Guid ProductId,
    Guid CategoryId,
    Guid SubcategoryId,
    string Sku,
    decimal SellingPriceBrutto,
    decimal Quantity,
    bool Replayed);
