/*
 * Declares immutable records, compared by value, that carry offline state: the authority flags and
 * sync time for a store, terminal, device and cash session, a store's product data with its
 * versions, and the identifiers and numbers that a commit returns.
 */
namespace Jallavan.Application;

public sealed record OfflineAuthoritySnapshot(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    Guid CashSessionId,
    bool CashSessionOpen,
    bool StoreActive,
    bool TerminalActive,
    bool DeviceActive,
    DateTimeOffset SynchronizedAtUtc);

/// <summary>
/// DrsConfigurationId is the only optional parameter; callers may omit it, and it then defaults to
/// null.
/// </summary>
public sealed record OfflineProductProjection(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    long ProductVersion,
    string DisplayName,
    string? Barcode,
    decimal SellingPriceBrutto,
    Guid? TaxClassId,
    decimal? TaxRate,
    decimal DrsFee,
    decimal DrsQuantityPerUnit,
    decimal KnownQuantity,
    long InventoryProjectionVersion,
    bool Active,
    DateTimeOffset SynchronizedAtUtc,
    Guid? DrsConfigurationId = null);

public sealed record OfflineCommitResult(
    Guid OperationId,
    Guid SaleId,
    Guid ReceiptId,
    string SaleNumber,
    string ReceiptNumber,
    bool Replayed);
