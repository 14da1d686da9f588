using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Quantities still expected in from suppliers for one product in one store.
/// </summary>
internal static class ReceivingQuantityResolver
{
    /// <summary>
    /// Sums what submitted and partially received purchase orders of the store still lack on their
    /// live lines for the product: ordered minus received, never below zero per line.
    /// </summary>
    internal static async Task<decimal> ActiveReservedIncomingQuantityAsync(FoundationDbContext db, Guid tenantId, Guid storeId, Guid productId, CancellationToken ct)
    {
        var open = await (from o in db.PurchaseOrders.AsNoTracking()
                          join l in db.PurchaseOrderLines.AsNoTracking() on o.Id equals l.PurchaseOrderId
                          join f in db.PurchaseOrderLineFulfillments.AsNoTracking() on l.Id equals f.PurchaseOrderLineId
                          where o.TenantId == tenantId && o.StoreId == storeId && l.ProductId == productId && !l.Removed &&
                                (o.Status == PurchaseOrderStatus.SUBMITTED || o.Status == PurchaseOrderStatus.PARTIALLY_RECEIVED)
                          select new { f.OriginalOrderedQuantity, f.ReceivedQuantity }).ToListAsync(ct);
        return open.Sum(x => Math.Max(0m, x.OriginalOrderedQuantity - x.ReceivedQuantity));
    }
}
