/*
 * Declares the stock transfer operations for a store: saving a draft, submitting, dispatching from
 * source lots, receiving, cancelling and querying. It also supplies a default authorization that
 * grants a capability key by platform role, and only when the tenant, store and actor reference
 * are all non-empty. The input records carry line, lot and receipt quantities into those calls.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Mutating calls take a tenant, store, observation id and actor string, while reads take only the
/// tenant. GetAsync's nullable result allows an absent transfer to come back as null.
/// </summary>
public interface IStockTransferService
{
    Task<StockTransfer> SaveDraftAsync(Guid tenantId, Guid storeId, string observationId, Guid id, Jallavan.Domain.StockTransferType transferType, Guid destinationStoreId, string? reason, string? requestReference, IReadOnlyList<TransferLineInput> lines, string actor, CancellationToken ct = default);
    Task<StockTransfer> SubmitAsync(Guid tenantId, Guid id, Guid storeId, string observationId, string actor, CancellationToken ct = default);
    /// <summary>
    /// Each lot entry ties a quantity to both a transfer line and the source lot it is drawn from.
    /// </summary>
    Task<StockTransfer> DispatchAsync(Guid tenantId, Guid id, Guid storeId, string observationId, IReadOnlyList<TransferLotInput> lots, string actor, CancellationToken ct = default);
    Task<StockTransfer> ReceiveAsync(Guid tenantId, Guid id, Guid storeId, string observationId, IReadOnlyList<TransferReceiptLineInput> lines, string actor, CancellationToken ct = default);
    Task<StockTransfer> CancelAsync(Guid tenantId, Guid id, Guid storeId, string observationId, string actor, CancellationToken ct = default);
    Task<StockTransfer?> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<TransferListPage> ListAsync(Guid tenantId, TransferQuery query, CancellationToken ct = default);
    Task<TransferListPage> HistoryAsync(Guid tenantId, TransferQuery query, CancellationToken ct = default);
}

public sealed record StockTransferActor(string Reference, PlatformRole Role);

/// <summary>
/// Holds no state, so the shared Instance can serve every caller.
/// </summary>
public sealed class DefaultStockTransferAuthorization : IStockTransferAuthorization
{
    public static DefaultStockTransferAuthorization Instance { get; } = new();

    /// <summary>
    /// Only the listed capability keys are ever granted; any other key, including a misspelt or
    /// lower-case one, falls through to false for every role. Receive and history need only STAFF,
    /// and so do create, submit, dispatch and cancel.
    /// </summary>
    public static bool Granted(string capability, PlatformRole role) => capability switch
    {
        "TRANSFER_RECEIVE" or "TRANSFER_HISTORY" => role >= PlatformRole.STAFF,
        "TRANSFER_CREATE" or "TRANSFER_SUBMIT" or "TRANSFER_DISPATCH" or "TRANSFER_CANCEL" => role >= PlatformRole.STAFF,
        _ => false
    };

    public Task RequireAsync(Guid tenantId, Guid storeId, string capability, StockTransferActor actor, CancellationToken ct = default)
    {
        // Denial is signalled by an exception, not a returned flag, with the message being the
        // capability plus ":DENIED", e.g. "TRANSFER_CANCEL:DENIED". Failing any one check denies,
        // so a STAFF actor with a blank reference is refused even though the role qualifies.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || string.IsNullOrWhiteSpace(actor.Reference) || !Granted(capability, actor.Role)) throw new UnauthorizedAccessException($"{capability}:DENIED");
        return Task.CompletedTask;
    }
}

public sealed record TransferLineInput(Guid ProductId, decimal Quantity);
public sealed record TransferLotInput(Guid TransferLineId, Guid SourceLotId, decimal Quantity);
/// <summary>
/// Lots defaults to null, so a receipt line may omit its lot breakdown.
/// </summary>
public sealed record TransferReceiptLineInput(Guid TransferLineId, decimal Quantity, IReadOnlyList<TransferLotInput>? Lots = null);
