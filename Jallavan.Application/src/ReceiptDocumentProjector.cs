/*
 * Positional records describe one receipt line and its pricing. Each line carries product
 * identity, quantity, tax and deposit figures, and a list of pricing portions, each with its own
 * quantity, unit prices and discount totals.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Optional trailing parameters default to not age-restricted, origin "REGISTERED_PRODUCT" and no
/// category.
/// </summary>
public sealed record ReceiptDocumentLine(
    Guid? ProductId,
    string Display,
    string BaseName,
    decimal? Amount,
    string Unit,
    string? Barcode,
    decimal Quantity,
    decimal MerchandiseTotal,
    Guid? TaxClassId,
    decimal? TaxRate,
    bool DrsApplicable,
    Guid? DrsConfigurationId,
    decimal DrsFee,
    decimal DrsQuantity,
    decimal DrsTotal,
    decimal FinalContribution,
    IReadOnlyList<ReceiptDocumentPricingPortion> PricingPortions,
    bool AgeRestricted = false,
    string Origin = "REGISTERED_PRODUCT",
    string? Category = null);

/// <summary>
/// Line, promotion and cart discounts each keep a separate total beside the payable merchandise
/// amount.
/// </summary>
public sealed record ReceiptDocumentPricingPortion(
    decimal Quantity,
    decimal BaseUnitPriceBrutto,
    decimal AppliedUnitPriceBrutto,
    CartDiscountSource DiscountSource,
    decimal LineDiscountTotal,
    decimal PromotionDiscountTotal,
    decimal CartDiscountTotal,
    decimal MerchandisePayableTotal,
    bool IsPromotion);
