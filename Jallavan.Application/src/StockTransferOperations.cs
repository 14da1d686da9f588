/*
 * Declares stock transfer authorization and operations. Create, scan, submit, dispatch, receive
 * and cancel each take one command and return a transfer view. The reads fetch a view by tenant
 * and transfer id, which can be null, or list history for a store.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IStockTransferAuthorization
{
    Task RequireAsync(Guid tenantId, Guid storeId, string capability, StockTransferActor actor, CancellationToken ct = default);
}

public interface IStockTransferOperations
{
    Task<StockTransferView> CreateAsync(CreateStockTransferCommand command, CancellationToken ct = default);
    Task<StockTransferView> ScanAsync(ScanStockTransferBarcodeCommand command, CancellationToken ct = default);
    Task<StockTransferView> SubmitAsync(SubmitStockTransferCommand command, CancellationToken ct = default);
    Task<StockTransferView> DispatchAsync(DispatchStockTransferCommand command, CancellationToken ct = default);
    Task<StockTransferView> ReceiveAsync(ReceiveStockTransferCommand command, CancellationToken ct = default);
    Task<StockTransferView> CancelAsync(CancelStockTransferCommand command, CancellationToken ct = default);
    Task<StockTransferView?> GetAsync(Guid tenantId, Guid transferId, StockTransferActor actor, CancellationToken ct = default);
    /// <summary>
    /// History takes 100 entries when the caller omits take.
    /// </summary>
    Task<IReadOnlyList<StockTransferView>> HistoryAsync(Guid tenantId, Guid storeId, StockTransferActor actor, int take = 100, CancellationToken ct = default);
}
