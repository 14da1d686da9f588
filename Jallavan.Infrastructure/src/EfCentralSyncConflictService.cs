/*
 * Resolves one tenant's central sync conflict on a manager's request, using the resolution
 * operation id as an idempotency key. After scope, role and field checks, everything runs in one
 * read-committed transaction. It takes a lock, checks for a replay, then checks the version. For
 * inventory overdraw conflicts it also checks that every related shortage is resolved, and only
 * then marks the conflict resolved and saves it.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfCentralSyncConflictService(FoundationDbContext db, IClock clock) : ICentralSyncConflictService
{
    public async Task<CentralSyncConflict> ResolveAsync(ResolveCentralConflictCommand command, CancellationToken cancellationToken = default)
    {
        if (command.TenantId == Guid.Empty || command.TenantId != db.TenantId) throw new UnauthorizedAccessException("TENANT_SCOPE_INVALID");
        // Roles compare by enum order, so MANAGER and any role declared after it pass.
        if (command.ActorRole < PlatformRole.MANAGER) throw new UnauthorizedAccessException("MANAGER_REQUIRED");
        if (command.ConflictId == Guid.Empty || command.ResolutionOperationId == Guid.Empty || string.IsNullOrWhiteSpace(command.Actor) || string.IsNullOrWhiteSpace(command.Reason)) throw new ArgumentException("CONFLICT_RESOLUTION_INVALID");
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, cancellationToken);
        // This transaction-scoped advisory lock, keyed by a hash of the tenant and conflict ids
        // together, serializes concurrent resolutions of one conflict until commit or rollback.
        await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({command.TenantId.ToString() + command.ConflictId.ToString()},0))", cancellationToken);
        var replay = await db.CentralSyncConflicts.AsNoTracking().SingleOrDefaultAsync(x => x.ResolutionOperationId == command.ResolutionOperationId, cancellationToken);
        // A reused operation id must name the same conflict, actor and reason; a match returns the
        // stored row unchanged, and any mismatch throws.
        if (replay is not null) { if (replay.Id != command.ConflictId || replay.ResolvedBy != command.Actor || replay.ResolutionReason != command.Reason) throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH"); await tx.CommitAsync(cancellationToken); return replay; }
        var conflict = await db.CentralSyncConflicts.SingleAsync(x => x.Id == command.ConflictId, cancellationToken);
        // ExpectedVersion keeps a caller from resolving a conflict that changed after they read
        // it.
        if (conflict.Version != command.ExpectedVersion) throw new DbUpdateConcurrencyException("CONFLICT_VERSION_MISMATCH");
        if (conflict.Kind == SyncConflictKind.DISTRIBUTED_INVENTORY_OVERDRAW)
        {
            var shortageIds = await db.InventoryShortages.AsNoTracking().Where(x => x.OperationId == conflict.OperationId).Select(x => x.Id).ToListAsync(cancellationToken);
            // An overdraw conflict with no recorded shortages has no evidence to reconcile, so it
            // stays open.
            if (shortageIds.Count == 0) throw new InvalidOperationException("INVENTORY_RECONCILIATION_EVIDENCE_REQUIRED");
            // Every shortage for the operation needs at least one RESOLVED resolution, and
            // Distinct keeps several resolutions of one shortage from counting twice.
            if (await db.InventoryShortageResolutions.AsNoTracking().Where(x => shortageIds.Contains(x.ShortageId) && x.State == InventoryShortageResolutionState.RESOLVED).Select(x => x.ShortageId).Distinct().CountAsync(cancellationToken) != shortageIds.Count) throw new InvalidOperationException("INVENTORY_RECONCILIATION_INCOMPLETE");
        }
        conflict.Resolve(command.ResolutionOperationId, command.Reason, command.Actor, clock.UtcNow);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return conflict;
    }
}
