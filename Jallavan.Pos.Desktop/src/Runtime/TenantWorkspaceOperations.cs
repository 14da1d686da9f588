/*
 * Adapts the workspace interfaces used by the management pages to the Entity Framework services
 * from Jallavan.Infrastructure. Each public method goes through Run, which opens a
 * FoundationDbContext for the tenant fixed at construction. Run then lets the method build a fresh
 * service over that context, awaits the call and disposes the context. No context or change
 * tracking is therefore shared between calls. The only state kept across calls is the factory, the
 * tenant id and the clock.
 */
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// The program's purchasing, stocktake, transfer and reorder operations: each call runs 007's Ef*
/// operation on a FoundationDbContext of its own for the device's tenant, from TenantDbContextFactory.
/// </summary>
public abstract class TenantWorkspaceOperations(TenantDbContextFactory database, Guid tenantId, IClock clock)
{
    /// <summary>
    /// Handed to every service built here, so all of them read time from the one clock given at
    /// construction.
    /// </summary>
    protected IClock Clock { get; } = clock;

    protected async Task<T> Run<T>(Func<FoundationDbContext, Task<T>> call)
    {
        // The context is disposed only after the awaited call completes. Returning the call's task
        // unawaited would dispose the context while the query is still running. Each call gets its
        // own context, so overlapping calls never share one.
        await using var db = database.Create(tenantId);
        return await call(db);
    }
}

public sealed class TenantPurchasingOperations(TenantDbContextFactory database, Guid tenantId, IClock clock)
    : TenantWorkspaceOperations(database, tenantId, clock), IPurchasingWorkspaceOperations
{
    /// <summary>
    /// A new operations object is built per call, bound to that call's context.
    /// </summary>
    private EfPurchasingWorkspaceOperations On(FoundationDbContext db) => new(db, Clock);
    public Task<PurchasingReceivingDraft> OpenDirectReceivingAsync(PurchasingSessionContext context, Guid supplierId, Guid operationId, CancellationToken ct = default) =>
        Run(db => On(db).OpenDirectReceivingAsync(context, supplierId, operationId, ct));
    public Task<PurchasingScanResult> ScanAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft, string barcode, Guid operationId, CancellationToken ct = default) =>
        Run(db => On(db).ScanAsync(context, draft, barcode, operationId, ct));
    public Task<PurchasingFinalizationAvailability> GetFinalizationAvailabilityAsync(PurchasingSessionContext context, CancellationToken ct = default) =>
        Run(db => On(db).GetFinalizationAvailabilityAsync(context, ct));
    public Task<PurchasingCommitResult> CommitAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft, Guid operationId, CancellationToken ct = default) =>
        Run(db => On(db).CommitAsync(context, draft, operationId, ct));
    /// <summary>
    /// Run only accepts a call that produces a value, so the cancel is awaited and a placeholder
    /// true is returned, which the Task-typed method discards.
    /// </summary>
    public Task CancelAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft, Guid operationId, CancellationToken ct = default) =>
        Run(async db => { await On(db).CancelAsync(context, draft, operationId, ct); return true; });
}

public sealed class TenantStocktakeOperations(TenantDbContextFactory database, Guid tenantId, IClock clock)
    : TenantWorkspaceOperations(database, tenantId, clock), IStocktakeWorkspaceOperations
{
    /// <summary>
    /// The same per-call pattern as purchasing: one service over one context for each operation.
    /// </summary>
    private EfStocktakeWorkspaceOperations On(FoundationDbContext db) => new(db, Clock);
    public Task<StocktakeWorkspaceSession> CreateAsync(StocktakeWorkspaceContext context, Jallavan.Domain.StocktakeType type, IReadOnlyCollection<Guid> productIds, Guid operationId, string? note = null, CancellationToken ct = default) =>
        Run(db => On(db).CreateAsync(context, type, productIds, operationId, note, ct));
    public Task<StocktakeWorkspaceSession> GetAsync(StocktakeWorkspaceContext context, Guid sessionId, CancellationToken ct = default) =>
        Run(db => On(db).GetAsync(context, sessionId, ct));
    public Task<StocktakeWorkspaceSession> SetCountAsync(StocktakeWorkspaceContext context, Guid sessionId, Guid productId, decimal physicalQuantity, long expectedLineVersion, Guid operationId, string? note = null, CancellationToken ct = default) =>
        Run(db => On(db).SetCountAsync(context, sessionId, productId, physicalQuantity, expectedLineVersion, operationId, note, ct));
    public Task<StocktakeWorkspaceSession> ScanAsync(StocktakeWorkspaceContext context, Guid sessionId, string barcode, long expectedLineVersion, Guid operationId, string? note = null, CancellationToken ct = default) =>
        Run(db => On(db).ScanAsync(context, sessionId, barcode, expectedLineVersion, operationId, note, ct));
    public Task<StocktakeWorkspaceSession> ReviewAsync(StocktakeWorkspaceContext context, Guid sessionId, long expectedSessionVersion, CancellationToken ct = default) =>
        Run(db => On(db).ReviewAsync(context, sessionId, expectedSessionVersion, ct));
    public Task<StocktakeWorkspaceSession> FinalizeAsync(StocktakeWorkspaceContext context, Guid sessionId, long expectedSessionVersion, Guid operationId, string evidence, CancellationToken ct = default) =>
        Run(db => On(db).FinalizeAsync(context, sessionId, expectedSessionVersion, operationId, evidence, ct));
    public Task<StocktakeWorkspaceSession> CancelAsync(StocktakeWorkspaceContext context, Guid sessionId, long expectedSessionVersion, Guid operationId, CancellationToken ct = default) =>
        Run(db => On(db).CancelAsync(context, sessionId, expectedSessionVersion, operationId, ct));
    public Task<IReadOnlyList<StocktakeWorkspaceHistory>> HistoryAsync(StocktakeWorkspaceContext context, int skip, int take, CancellationToken ct = default) =>
        Run(db => On(db).HistoryAsync(context, skip, take, ct));
    public Task<StocktakeAccess> AccessAsync(StocktakeWorkspaceContext context, string capability, CancellationToken ct = default) =>
        Run(db => On(db).AccessAsync(context, capability, ct));
}

/// <summary>
/// The transfer service keeps its paid-feature check: the tenant's capabilities are read on the same
/// context.
/// </summary>
public sealed class TenantStockTransferOperations(TenantDbContextFactory database, Guid tenantId, IClock clock)
    : TenantWorkspaceOperations(database, tenantId, clock), IStockTransferOperations
{
    /// <summary>
    /// The capability service is built over the same context as the transfer service, so the
    /// feature check and the transfer work read through one database session.
    /// </summary>
    private EfStockTransferService On(FoundationDbContext db) => new(db, Clock, features: new EfCapabilityService(db, Clock));
    public Task<StockTransferView> CreateAsync(CreateStockTransferCommand command, CancellationToken ct = default) => Run(db => On(db).CreateAsync(command, ct));
    public Task<StockTransferView> ScanAsync(ScanStockTransferBarcodeCommand command, CancellationToken ct = default) => Run(db => On(db).ScanAsync(command, ct));
    public Task<StockTransferView> SubmitAsync(SubmitStockTransferCommand command, CancellationToken ct = default) => Run(db => On(db).SubmitAsync(command, ct));
    public Task<StockTransferView> DispatchAsync(DispatchStockTransferCommand command, CancellationToken ct = default) => Run(db => On(db).DispatchAsync(command, ct));
    public Task<StockTransferView> ReceiveAsync(ReceiveStockTransferCommand command, CancellationToken ct = default) => Run(db => On(db).ReceiveAsync(command, ct));
    public Task<StockTransferView> CancelAsync(CancelStockTransferCommand command, CancellationToken ct = default) => Run(db => On(db).CancelAsync(command, ct));
    /// <summary>
    /// The tenantId argument is passed on to the service, while the context itself is opened for
    /// the tenant given at construction.
    /// </summary>
    public Task<StockTransferView?> GetAsync(Guid tenantId, Guid transferId, StockTransferActor actor, CancellationToken ct = default) =>
        Run(db => On(db).GetAsync(tenantId, transferId, actor, ct));
    public Task<IReadOnlyList<StockTransferView>> HistoryAsync(Guid tenantId, Guid storeId, StockTransferActor actor, int take = 100, CancellationToken ct = default) =>
        Run(db => On(db).HistoryAsync(tenantId, storeId, actor, take, ct));
}

/// <summary>
/// Reorder participation and acknowledgement, each run on a new EfReorderParticipationService over
/// its own context.
/// </summary>
public sealed class TenantReorderOperations(TenantDbContextFactory database, Guid tenantId, IClock clock)
    : TenantWorkspaceOperations(database, tenantId, clock), IReorderParticipationService
{
    public Task<Jallavan.Domain.ReorderParticipation> SetAsync(SetReorderParticipationCommand command, CancellationToken ct = default) =>
        Run(db => new EfReorderParticipationService(db, Clock).SetAsync(command, ct));
    public Task<Jallavan.Domain.ReorderAcknowledgement> AcknowledgeAsync(AcknowledgeReorderCommand command, CancellationToken ct = default) =>
        Run(db => new EfReorderParticipationService(db, Clock).AcknowledgeAsync(command, ct));
}
