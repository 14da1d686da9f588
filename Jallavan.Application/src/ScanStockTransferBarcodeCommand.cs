// =============================================================
// FILE: Jallavan.Application/StockTransfer/ScanStockTransferBarcodeCommand.cs
// =============================================================

namespace Jallavan.Application;

/// <summary>Zgloszenie zeskanowanego kodu kreskowego dla transferu.</summary>
public sealed record ScanStockTransferBarcodeCommand(
    Guid TenantId,
    Guid TransferId,
    long ExpectedVersion,
    string Barcode,
    Guid OperationId,
    StockTransferActor Actor);
