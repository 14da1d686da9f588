/*
 * Immutable records that carry a purchase order with its lines, fulfillments and receiving
 * allocations, and a quantity of one product on order per tenant and store.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record PurchaseOrderDetail(
    PurchaseOrder Order,
    IReadOnlyList<PurchaseOrderLine> Lines,
    IReadOnlyList<PurchaseOrderLineFulfillment> Fulfillments,
    IReadOnlyList<PurchaseOrderReceivingAllocation> Allocations);

public sealed record ProductOnOrder(
Guid TenantId,
Guid StoreId,
Guid ProductId,
decimal Quantity);
