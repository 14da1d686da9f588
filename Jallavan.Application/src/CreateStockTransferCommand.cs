// =============================================================
// FILE: Jallavan.Application/StockTransfer/CreateStockTransferCommand.cs
// Umowa komend transferu miedzymagazynowego.
// =============================================================

namespace Jallavan.Application;

/// <summary>Tworzenie draftu transferu: magazyny, pozycje i idempotencja.</summary>
public sealed record CreateStockTransferCommand(
    Guid TenantId,
    Guid SourceStoreId,
    Guid DestinationStoreId,
    IReadOnlyList<TransferLineInput> Lines,
    Guid OperationId,
    StockTransferActor Actor,
    string? Note = null);
