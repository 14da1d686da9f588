/*
 * Wraps another sync transport so that cash sales and inventory adjustments that refer to a
 * product whose local creation is still pending are held back with a RETRY result instead of being
 * delivered. Every other operation kind is passed straight through.
 */
using System.Text.Json; using Microsoft.Data.Sqlite; using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;
internal sealed class OfflineProductDependencyTransport(IOfflineSyncTransport transport, TesterLocalOperationalStore products) : IOfflineSyncTransport
{
    public async Task<OfflineTransportResult> DeliverAsync(OfflineQueueItem item, string payload, CancellationToken ct = default)
    {
        Guid[] productIds;
        if (item.Kind == OfflineOperationKind.INVENTORY_ADJUSTMENT)
        {
            var adjustment = JsonSerializer.Deserialize<OfflineInventoryAdjustmentContract>(payload)!;
            productIds = [adjustment.ProductId];
        }
        else if (item.Kind != OfflineOperationKind.CASH_SALE)
        {
            return await transport.DeliverAsync(item, payload, ct);
        }
        else
        {
            // Open-item lines are not checked, and Distinct checks each product only once even
            // when several lines share it.
            productIds = OfflineCashSaleContract.Parse(payload).Lines
                .Where(x => !x.IsOpenItem)
                .Select(x => x.ProductId)
                .Distinct()
                .ToArray();
        }
        // The first product found still pending stops delivery, and the operation id is returned
        // as the result's third value.
        foreach (var id in productIds)
            if (await products.HasPendingCreationAsync(id, ct)) return new(OfflineDeliveryDisposition.RETRY, "PRODUCT_CREATION_PENDING", item.OperationId.ToString());
        return await transport.DeliverAsync(item, payload, ct);
    }
}
