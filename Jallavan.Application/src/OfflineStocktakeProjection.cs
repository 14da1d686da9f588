/*
 * Declares two immutable records: a synchronized stocktake line snapshot, and a count attempt that
 * carries that line's expected quantity, version and epoch values together with terminal, device,
 * method and barcode details.
 */
namespace Jallavan.Application;

/// <summary>
/// Record equality compares every positional value, including SynchronizedAtUtc.
/// </summary>
public sealed record OfflineStocktakeLineProjection(
    Guid TenantId,
    Guid StoreId,
    Guid SessionId,
    Guid LineId,
    Guid ProductId,
    Guid TrackingEpochId,
    decimal ExpectedQuantity,
    long BalanceVersion,
    long LedgerSequence,
    long ProductVersion,
    bool Active,
    DateTimeOffset SynchronizedAtUtc);

/// <summary>
/// Only Note has a default; BarcodeMultiplier is nullable but must still be passed.
/// </summary>
public sealed record OfflineStocktakeCountAttemptContract(
    int ContractVersion,
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    Guid SessionId,
    Guid LineId,
    Guid ProductId,
    Guid AttemptId,
    Guid OperationId,
    decimal CountedQuantity,
    decimal ExpectedQuantity,
    long BalanceVersion,
    long LedgerSequence,
    Guid TrackingEpochId,
    long ProductVersion,
    string Method,
    string Barcode,
    decimal? BarcodeMultiplier,
    string Actor,
    DateTimeOffset CountedAtUtc,
    string? Note = null);
