/*
 * Defines an immutable, value-compared data carrier for one sale line: product identity, quantity,
 * prices and totals, tax, DRS fee, discount split, promotion references and generic-item policy
 * fields.
 */
namespace Jallavan.Application;

/// <summary>
/// Every parameter from UsesSharedPromotionQuota onward has a default, so callers may omit it. The
/// three discount totals default to zero, DiscountSource to "NONE", flags to false and nullable
/// components to null.
/// </summary>
public sealed record OfflineSaleLineContract(
    Guid LineId,
    Guid ProductId,
    string DisplayName,
    string Barcode,
    decimal Quantity,
    decimal BaseUnitPriceBrutto,
    decimal AppliedUnitPriceBrutto,
    decimal MerchandiseTotal,
    Guid? TaxClassId,
    decimal? TaxRate,
    decimal DrsFee,
    decimal DrsQuantity,
    long ProductVersion,
    bool UsesSharedPromotionQuota = false,
    string? BaseName = null,
    decimal? Amount = null,
    string? Unit = null,
    string? BarcodeType = null,
    decimal? BarcodeMultiplier = null,
    Guid? DrsConfigurationId = null,
    decimal LineDiscountTotal = 0m,
    decimal PromotionDiscountTotal = 0m,
    decimal CartDiscountTotal = 0m,
    string DiscountSource = "NONE",
    decimal? DiscountPercent = null,
    Guid? PromotionId = null,
    Guid? PromotionReservationId = null,
    long? PromotionVersionSnapshot = null,
    Guid? CartLineId = null,
    Guid? CartPricingPortionId = null,
    Guid? SalePricingPortionId = null,
    bool IsOpenItem = false,
    Guid? GenericPolicyId = null,
    Guid? GenericCategoryId = null,
    string? GenericCategory = null,
    bool AgeRestricted = false,
    long? GenericPolicyVersion = null);
