/*
 * Each workspace operation checks the caller's context with Scope and demands a named capability
 * from the authorization. Changes are handed to a new EfStocktakeService built on the shared db
 * context and clock. The session is then re-read through Project, so the caller gets the state as
 * stored after the change, including its new versions. When no authorization is injected, a
 * default instance is used, so checks still run. History pages through closed sessions of the
 * store, and AccessAsync reports a grant without throwing.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class EfStocktakeWorkspaceOperations : IStocktakeWorkspaceOperations
{
    private FoundationDbContext db;
    private IClock clock;
    private IStocktakeOperationalAuthorization? authorization;
    public EfStocktakeWorkspaceOperations(FoundationDbContext db, IClock clock, IStocktakeOperationalAuthorization? authorization = null)
        => (this.db, this.clock, this.authorization) = (db, clock, authorization);
    /// <summary>
    /// The fallback keeps every capability check in force even when the constructor got null for
    /// authorization.
    /// </summary>
    private IStocktakeOperationalAuthorization Auth => authorization ?? DefaultStocktakeOperationalAuthorization.Instance;
    public async Task<StocktakeWorkspaceSession> CreateAsync(StocktakeWorkspaceContext c, StocktakeType type, IReadOnlyCollection<Guid> productIds, Guid operationId, string? note = null, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_CREATE", c.Actor, ct);
        // Only the new session's Id is taken from the service result; the returned view comes from
        // a fresh read in Project.
        var session = await new EfStocktakeService(db, clock).CreateAsync(new CreateStocktakeCommand(c.TenantId, c.StoreId, type, productIds, operationId, c.Actor.Reference, note), ct);
        return await Project(c, session.Id, ct);
    }
    public async Task<StocktakeWorkspaceSession> GetAsync(StocktakeWorkspaceContext c, Guid sessionId, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_COUNT", c.Actor, ct);
        return await Project(c, sessionId, ct);
    }
    public async Task<StocktakeWorkspaceSession> SetCountAsync(StocktakeWorkspaceContext c, Guid sessionId, Guid productId, decimal physicalQuantity, long expectedLineVersion, Guid operationId, string? note = null, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_COUNT", c.Actor, ct);
        // The count time is read from the clock here rather than in the service. The expected line
        // version travels with the command, so the service can refuse a count made against a stale
        // line.
        await new EfStocktakeService(db, clock).SetCountAsync(new SetStocktakeCountCommand(c.TenantId, sessionId, productId, physicalQuantity, operationId, c.Actor.Reference, clock.UtcNow, expectedLineVersion, note), ct);
        return await Project(c, sessionId, ct);
    }
    public async Task<StocktakeWorkspaceSession> ScanAsync(StocktakeWorkspaceContext c, Guid sessionId, string barcode, long expectedLineVersion, Guid operationId, string? note = null, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_COUNT", c.Actor, ct);
        // Same shape as SetCountAsync, but it carries the raw barcode instead of a product id and
        // quantity; nothing here resolves the barcode.
        await new EfStocktakeService(db, clock).ScanAsync(new ScanStocktakeBarcodeCommand(c.TenantId, sessionId, barcode, operationId, c.Actor.Reference, clock.UtcNow, expectedLineVersion, note), ct);
        return await Project(c, sessionId, ct);
    }
    public async Task<StocktakeWorkspaceSession> ReviewAsync(StocktakeWorkspaceContext c, Guid sessionId, long expectedSessionVersion, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_REVIEW", c.Actor, ct);
        // Review carries no operation id or actor, only the tenant, session and expected session
        // version.
        await new EfStocktakeService(db, clock).ReviewAsync(c.TenantId, sessionId, expectedSessionVersion, ct);
        return await Project(c, sessionId, ct);
    }
    public async Task<StocktakeWorkspaceSession> FinalizeAsync(StocktakeWorkspaceContext c, Guid sessionId, long expectedSessionVersion, Guid operationId, string evidence, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_FINALIZE", c.Actor, ct);
        // Finalizing maps to CommitAsync, and unlike the other commands it also passes the actor's
        // role and the evidence text.
        await new EfStocktakeService(db, clock).CommitAsync(new CommitStocktakeCommand(c.TenantId, sessionId, operationId, c.Actor.Reference, c.Actor.Role, expectedSessionVersion, evidence), ct);
        return await Project(c, sessionId, ct);
    }
    public async Task<StocktakeWorkspaceSession> CancelAsync(StocktakeWorkspaceContext c, Guid sessionId, long expectedSessionVersion, Guid operationId, CancellationToken ct = default)
    {
        Scope(c);
        await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_CANCEL", c.Actor, ct);
        await new EfStocktakeService(db, clock).CancelAsync(new CancelStocktakeCommand(c.TenantId, sessionId, operationId, c.Actor.Reference, expectedSessionVersion), ct);
        return await Project(c, sessionId, ct);
    }
    public async Task<IReadOnlyList<StocktakeWorkspaceHistory>> HistoryAsync(StocktakeWorkspaceContext c, int skip, int take, CancellationToken ct = default)
    {
        Scope(c); await Auth.RequireAsync(c.TenantId, c.StoreId, "STOCKTAKE_HISTORY", c.Actor, ct);
        // Runs after the authorization check, so a caller lacking STOCKTAKE_HISTORY gets that
        // failure before any range error. For example, skip 0 with take 201 throws.
        if (skip < 0 || take is < 1 or > 200) throw new ArgumentOutOfRangeException();
        // Only committed or cancelled sessions are listed, filtered by store alone, since Scope
        // has already matched the tenant to db.TenantId. Id breaks ties in OpenedAt, so two
        // sessions opened at the same moment keep a fixed order across pages.
        return await db.StocktakeSessions.AsNoTracking()
            .Where(x => x.StoreId == c.StoreId && (x.Status == StocktakeStatus.COMMITTED || x.Status == StocktakeStatus.CANCELLED))
            .OrderByDescending(x => x.OpenedAt).ThenByDescending(x => x.Id).Skip(skip).Take(take)
            .Select(x => new StocktakeWorkspaceHistory(x.Id, x.Reference, x.Type, x.Status, x.OpenedAt, x.CompletedAt, x.Actor)).ToListAsync(ct);
    }
    public async Task<StocktakeAccess> AccessAsync(StocktakeWorkspaceContext c, string capability, CancellationToken ct = default)
    {
        Scope(c);
        // IsGrantedAsync is used instead of RequireAsync, so a denied capability yields allowed
        // false with reason AUTHORIZATION_REQUIRED rather than an exception.
        var allowed = await Auth.IsGrantedAsync(c.TenantId, c.StoreId, capability, c.Actor, ct);
        return new StocktakeAccess(allowed, capability, allowed ? "DEFAULT_ROLE_PRESET" : "AUTHORIZATION_REQUIRED");
    }

    private partial Task<StocktakeWorkspaceSession> Project(StocktakeWorkspaceContext c, Guid sessionId, CancellationToken ct);
    /// <summary>
    /// Re-reads the session of this store with its lines, products, first active unit barcode and
    /// count attempts. Expected quantity and variance are shown only once the session is in review
    /// or committed, so counting stays blind; finalizing is offered for a reviewed session whose
    /// every line has an accepted count, to an actor granted STOCKTAKE_FINALIZE.
    /// </summary>
    private partial async Task<StocktakeWorkspaceSession> Project(StocktakeWorkspaceContext c, Guid sessionId, CancellationToken ct)
    {
        // Matching on StoreId as well as Id makes a session of another store look the same as a
        // missing one.
        var session = await db.StocktakeSessions.AsNoTracking().SingleOrDefaultAsync(x => x.Id == sessionId && x.StoreId == c.StoreId, ct)
            ?? throw new KeyNotFoundException("STOCKTAKE_SESSION_NOT_FOUND");
        var lines = await db.StocktakeLines.AsNoTracking().Where(x => x.SessionId == sessionId).OrderBy(x => x.ProductId).ToListAsync(ct);
        var productIds = lines.Select(x => x.ProductId).ToArray();
        var products = await db.Products.AsNoTracking().Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        // The grouping and ordering run in memory after the query. The shown barcode is the value
        // that sorts first: of "200" and "100", "100" is shown. A product without an active unit
        // barcode has no entry and shows an empty string.
        var barcodes = (await db.Barcodes.AsNoTracking()
                .Where(x => productIds.Contains(x.ProductId) && x.Type == BarcodeType.UNIT && x.Status == RecordStatus.ACTIVE).ToListAsync(ct))
            .GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.OrderBy(b => b.Value).First().Value);
        // Id orders attempts that share a CountedAt, so the attempt list stays stable between
        // reads.
        var attempts = (await db.StocktakeCountAttempts.AsNoTracking().Where(x => x.SessionId == sessionId).ToListAsync(ct))
            .GroupBy(x => x.LineId).ToDictionary(x => x.Key, x => x.OrderBy(a => a.CountedAt).ThenBy(a => a.Id).ToList());
        var comparison = session.Status is StocktakeStatus.REVIEW or StocktakeStatus.COMMITTED;
        var rows = new List<StocktakeWorkspaceLine>();
        foreach (var line in lines)
        {
            var own = attempts.GetValueOrDefault(line.Id) ?? [];
            // The accepted attempt is null while AcceptedCountAttemptId is unset or matches none
            // of this line's attempts.
            var accepted = own.SingleOrDefault(x => x.Id == line.AcceptedCountAttemptId);
            var product = products[line.ProductId];
            // Amount is formatted with at most six decimals and no trailing zeros, so 1.500 prints
            // as 1.5 followed by the unit. Expected quantity falls back to the opening figure when
            // nothing is accepted. Variance prefers ApprovedVariance, else physical minus expected
            // of the accepted attempt: 8 against 10 gives -2.
            rows.Add(new StocktakeWorkspaceLine(line.Id, line.ProductId, line.Version, product.Name,
                $"{product.Amount:0.######} {product.Unit}", barcodes.GetValueOrDefault(line.ProductId) ?? "", line.Status,
                accepted?.PhysicalQuantity,
                comparison ? accepted?.ExpectedQuantity ?? line.OpeningExpectedQuantity : null,
                comparison ? line.ApprovedVariance ?? (accepted is null ? null : accepted.PhysicalQuantity - accepted.ExpectedQuantity) : null,
                comparison,
                own.Select(x => new StocktakeWorkspaceAttempt(x.Id, x.Actor, x.Method, x.PhysicalQuantity, x.CountedAt, x.Barcode ?? "", x.Note ?? "")).ToList()));
        }
        var counted = lines.Count(x => x.AcceptedCountAttemptId is not null);
        // An empty session can never be finalized. Because && short-circuits, the
        // STOCKTAKE_FINALIZE grant is only queried once status and counts already qualify.
        var canFinalize = session.Status == StocktakeStatus.REVIEW && lines.Count > 0 && counted == lines.Count
            && await Auth.IsGrantedAsync(c.TenantId, c.StoreId, "STOCKTAKE_FINALIZE", c.Actor, ct);
        return new StocktakeWorkspaceSession(session.Id, session.Version, session.Reference, session.Type, session.Status,
            lines.Count, counted, lines.Count - counted, canFinalize, rows);
    }
    /// <summary>
    /// Runs before any authorization or database call and rejects an empty tenant or store, a
    /// tenant different from the db context's, or a blank actor reference.
    /// </summary>
    private void Scope(StocktakeWorkspaceContext c) { if (c.TenantId==Guid.Empty||c.StoreId==Guid.Empty||db.TenantId!=c.TenantId||string.IsNullOrWhiteSpace(c.Actor.Reference)) throw new UnauthorizedAccessException("Tenant/Store/actor context mismatch."); }
}
