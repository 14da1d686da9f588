// =============================================================
// FILE: Jallavan.Application/StockTransfer/DispatchStockTransferCommand.cs
// =============================================================

namespace Jallavan.Application;

/// <summary>Wysylka transferu z opcjonalnym podzialem per lot.</summary>
public sealed record DispatchStockTransferCommand(
    Guid TenantId,
    Guid TransferId,
    long ExpectedVersion,
    Guid OperationId,
    StockTransferActor Actor,
    IReadOnlyList<TransferLotInput>? Lots = null);
