/*
 * Declares positional records that carry the inputs for receiving and cancelling a stock transfer,
 * plus a per-line quantity view.
 */
namespace Jallavan.Application;

/// <summary>
/// Note is optional and defaults to null when callers omit it.
/// </summary>
public sealed record ReceiveStockTransferCommand(
    Guid TenantId,
    Guid TransferId,
    long ExpectedVersion,
    Guid OperationId,
    StockTransferActor Actor,
    IReadOnlyList<TransferReceiptLineInput> Lines,
    string? Note = null);

public sealed record CancelStockTransferCommand(
    Guid TenantId,
    Guid TransferId,
    long ExpectedVersion,
    Guid OperationId,
    StockTransferActor Actor);

/// <summary>
/// Record equality compares all ten values, so lines that differ only in Version are not equal.
/// </summary>
public sealed record StockTransferLineView(
    Guid LineId,
    Guid ProductId,
    string? ProductName,
    string? AmountUnit,
    string? Barcode,
    decimal Requested,
    decimal Dispatched,
    decimal Received,
    decimal InTransit,
    long Version);
