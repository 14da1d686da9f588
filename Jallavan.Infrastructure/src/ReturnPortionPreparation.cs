/*
 * Declares immutable records for a requested return quantity per sale line and for a prepared
 * return line with its per-pricing-portion breakdown.
 */
namespace Jallavan.Infrastructure;

/// <summary>
/// A positional record compares by value, so two selections with the same sale line and quantity
/// are equal.
/// </summary>
public sealed record ReturnSelection(Guid SaleLineId, decimal Quantity);

public sealed record PreparedReturnPortion(Guid SalePricingPortionId, decimal Quantity, decimal UnitPaid, decimal Credit, long EntitlementVersion);

/// <summary>
/// SaleLineId and the quantity-history fields are nullable, so they can be left null. Record
/// equality compares Portions by list reference, not by its contents.
/// </summary>
public sealed record PreparedReturnLine(
    Guid? SaleLineId,
    Guid OriginalProductId,
    Guid OperationalProductId,
    string Display,
    string Barcode,
    decimal Quantity,
    decimal BaseValue,
    decimal MerchandiseCredit,
    decimal DrsQuantity,
    decimal DrsFee,
    decimal? OriginalQuantity,
    decimal? AlreadyReturnedQuantity,
    decimal? RemainingReturnableQuantity,
    decimal? OriginalDrsQuantity,
    decimal? AlreadyReturnedDrsQuantity,
    decimal? RemainingDrsReturnableQuantity,
    long EntitlementVersion,
    IReadOnlyList<PreparedReturnPortion> Portions);
