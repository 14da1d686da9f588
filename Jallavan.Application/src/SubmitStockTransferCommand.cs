// =============================================================
// FILE: Jallavan.Application/StockTransfer/SubmitStockTransferCommand.cs
// =============================================================

namespace Jallavan.Application;

/// <summary>
/// Sklada draft transferu.
/// </summary>
public sealed record SubmitStockTransferCommand(
    Guid TenantId,
    Guid TransferId,
    long ExpectedVersion,
    Guid OperationId,
    StockTransferActor Actor);
