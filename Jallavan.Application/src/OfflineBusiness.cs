/*
 * Decides which business operations a terminal may perform authoritatively when the central
 * service may be unreachable. It also declares store contracts for applying pulled change pages
 * and for keeping offline cash sales, stocktake attempts and a claimable outbound queue. The
 * policy is a pure function of its flags. Callers must first gather session and unresolved-sale
 * state, for example from HasUnresolvedCashSalesAsync, before asking whether a cash session may
 * close.
 */
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public static class OfflineOperationPolicy
{
    /// <summary>
    /// Operation strings match exactly and case-sensitively, so any other string, including a
    /// different casing, returns false. Sales may run offline only with a durable open cash
    /// session, and drafts and count attempts are always allowed. For example, (false, "CASH_SALE",
    /// true) gives true, while (true, "CASH_SESSION_CLOSE", false, true) gives false because
    /// unresolved sales block the close even with the central service up. Finalize, transfer,
    /// return, exchange, session-open, approval and cash movements depend only on centralAvailable.
    /// </summary>
    public static bool IsAuthoritativeOperationAllowed(
        bool centralAvailable,
        string operation,
        bool hasDurableOpenCashSession = false,
        bool hasUnresolvedCashSales = false) => operation switch
    {
        "CASH_SALE" or "CARD_SALE" => centralAvailable || hasDurableOpenCashSession,
        "CASH_SESSION_CLOSE" => !hasUnresolvedCashSales && centralAvailable,
        "STOCKTAKE_COUNT_ATTEMPT" => true,
        "RECEIVING_DRAFT" or "STOCK_TRANSFER_DRAFT" => true,
        "RECEIVING_FINALIZE" or "STOCKTAKE_FINALIZE" or "STOCK_TRANSFER_DISPATCH" or "STOCK_TRANSFER_SUBMIT" or "STOCK_TRANSFER_RECEIVE" or "RETURN" or "EXCHANGE"
            or "CASH_SESSION_OPEN" or "VARIANCE_APPROVAL" or "CASH_IN" or "CASH_OUT" => centralAvailable,
        _ => false
    };
}

public interface IOfflineConvergenceStore
{
    Task<OfflineChangeApplyResult> ApplyChangePageAsync(SyncPullPage page, CancellationToken cancellationToken = default);
    Task<long> LastAppliedSequenceAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The default returns false, so a store that does not override it reports its own sequence as
    /// unverified.
    /// </summary>
    Task<bool> VerifyOwnSequenceAsync(Guid terminalId, CancellationToken cancellationToken = default) => Task.FromResult(false);
}

public interface IOfflineBusinessStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SaveAuthorityAsync(OfflineAuthoritySnapshot authority, IReadOnlyList<OfflineProductProjection> products, CancellationToken cancellationToken = default);
    Task RefreshProductSaleAuthorityAsync(OfflineProductProjection product, CancellationToken cancellationToken = default);
    Task SaveStocktakeAuthorityAsync(IReadOnlyList<OfflineStocktakeLineProjection> lines, CancellationToken cancellationToken = default);
    Task<OfflineCommitResult> CommitCashSaleAsync(OfflineCashSaleContract sale, CancellationToken cancellationToken = default);
    Task<OfflineCashSaleContract> ReadCashSaleAsync(Guid saleId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OfflineCashSaleContract>> ReadCashSalesAsync(int maximum = 200, CancellationToken cancellationToken = default);
    Task<bool> HasCashSaleAuthorityAsync(OfflineAuthoritySnapshot authority, int expectedProductCount, CancellationToken cancellationToken = default);
    Task AppendStocktakeAttemptAsync(OfflineStocktakeCountAttemptContract attempt, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OfflineQueueItem>> ClaimAsync(int maximum, TimeSpan lease, CancellationToken cancellationToken = default);
    Task<string> ReadPayloadAsync(Guid queueId, CancellationToken cancellationToken = default);
    Task CompleteAsync(Guid queueId, OfflineTransportResult result, DateTimeOffset now, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default does nothing, so a store that does not override it leaves the claimed items
    /// untouched.
    /// </summary>
    Task ReleaseClaimsAsync(IReadOnlyList<Guid> queueIds, CancellationToken cancellationToken = default) => Task.CompletedTask;
    Task RecoverExpiredLeasesAsync(DateTimeOffset now, CancellationToken cancellationToken = default);
    Task<OfflineQueueSummary> SummaryAsync(CancellationToken cancellationToken = default);
    Task<bool> HasUnresolvedCashSalesAsync(Guid cashSessionId, CancellationToken cancellationToken = default);
}
