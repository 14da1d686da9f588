/*
 * Immutable positional record that carries all inputs for provisioning one tester catalog product
 * in a store, compared by value across every field, including OperationId, Actor and EffectiveAt.
 */
namespace Jallavan.Application;

public sealed record ProvisionTesterCatalogCommand(
    Guid TenantId,
    Guid StoreId,
    string ProductName,
    string DisplayCode,
    string Sku,
    decimal Amount,
    string Unit,
    decimal SellingPriceBrutto,
    decimal PurchaseCostBrutto,
    decimal TargetGrossMargin,
    string CategoryName,
    string SubcategoryName,
    decimal OpeningQuantity,
    bool AgeRestricted,
    Guid OperationId,
    string Actor,
    DateTimeOffset EffectiveAt);
