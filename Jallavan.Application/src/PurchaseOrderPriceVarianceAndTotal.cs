/*
 * Immutable records that pair a purchase order line's expected brutto unit price with the price on
 * its goods receiving line, and give an order's known merchandise subtotal with a count of lines
 * whose price is unknown.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record PurchaseOrderPriceVariance(
   Guid PurchaseOrderLineId,
   Guid GoodsReceivingLineId,
   decimal Quantity,
   decimal? ExpectedBruttoUnit,
   decimal? ActualBruttoUnit,
   string Currency,
   decimal? AbsoluteVariance,
   decimal? PercentVariance,
   string State);

public sealed record PurchaseOrderCommercialTotal(
	Guid PurchaseOrderId,
	string Currency,
	decimal KnownMerchandiseSubtotal,
	bool IsComplete,
	int UnknownPriceLineCount);
