using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Lists the transfers of one store, at most Take of them, as HistoryAsync of the operations does.
/// </summary>
public sealed record TransferQuery(Guid StoreId, int Take = 100);
public sealed record TransferListPage(IReadOnlyList<StockTransfer> Items);
