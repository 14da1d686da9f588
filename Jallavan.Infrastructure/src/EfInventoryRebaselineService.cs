/*
 * Restarts inventory tracking for one product in one store after a period when it was untracked.
 * Under a serializable transaction it closes any active tracking epoch and opens a rebaseline
 * epoch. It then sets the balance to the counted quantity, records a matching inbound movement,
 * and switches the store-level tracking policy to the requested mode. Every new record goes into
 * the one context and is saved together before commit, so the records persist as a unit.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Jallavan.Infrastructure;

public sealed class EfInventoryRebaselineService
{
    private readonly FoundationDbContext db;
    private readonly IInventoryCorrectionFailureInjector? failures;
    public EfInventoryRebaselineService(FoundationDbContext db,
        IInventoryCorrectionFailureInjector? failures = null)
    {
        this.db = db;
        this.failures = failures;
    }
    public async Task<InventoryRebaseline> RebaselineAsync(
        RebaselineInventoryCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        RequireManager(c.ActorRole);
        InventoryQuantity.ValidateNonNegative(c.PhysicalQuantity);
        if (c.NewMode == InventoryTrackingMode.NOT_TRACKED)
            throw new ArgumentException("Rebaseline must activate tracked Inventory.");
        // The operation id lookup runs before the transaction opens. A repeat with the same store,
        // product, mode and quantity returns the stored record unchanged, while a repeat with any
        // differing value throws.
        InventoryRebaseline? existing = await db.InventoryRebaselines
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (existing is not null)
        {
            if (existing.StoreId != c.StoreId || existing.ProductId != c.ProductId
                || existing.NewMode != c.NewMode || existing.PhysicalQuantity != c.PhysicalQuantity)
                throw new UnauthorizedAccessException(
                    "Rebaseline operation context mismatch.");
            return existing;
        }
        await using IDbContextTransaction tx = await db.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        TenantProduct product = await db.Products.SingleAsync(x => x.Id == c.ProductId, ct);
        EffectiveInventoryPolicy policy = (await new EfInventoryPolicyResolver(db)
                .ResolveAsync(c.TenantId, c.StoreId, new[] { c.ProductId }, ct))[c.ProductId];
        // The effective policy for the product must currently be NOT_TRACKED, so a rebaseline can
        // only end a gap in tracking and cannot overwrite counts on a tracked product.
        if (policy.Mode != InventoryTrackingMode.NOT_TRACKED)
            throw new InvalidOperationException("REBASELINE_REQUIRES_UNTRACKED_GAP");
        InventoryBalance balance = (await InventoryCoordinator
            .LockAsync(db, c.StoreId, new[] { c.ProductId }, ct))[c.ProductId];
        InventoryTrackingEpoch? previous = balance.CurrentTrackingEpochId is { } eid
            ? await db.InventoryTrackingEpochs.SingleAsync(x => x.Id == eid, ct)
            : null;
        // Only an ACTIVE previous epoch is closed at the effective time; a previous epoch in any
        // other status is just linked as the predecessor through previous?.Id.
        if (previous is not null && previous.Status == InventoryTrackingEpochStatus.ACTIVE)
            previous.Close(c.EffectiveAt);
        var epoch = new InventoryTrackingEpoch(balance,
            InventoryTrackingEpochKind.REBASELINE, c.PhysicalQuantity,
            c.OperationId, c.Actor, c.Reason, c.EffectiveAt, previous?.Id);
        balance.Rebaseline(epoch.Id, c.PhysicalQuantity);
        // The movement passes the new epoch id in several arguments, and LinkBaseline below points
        // the epoch back at this movement.
        var movement = new InventoryMovement(balance,
            InventoryMovementType.REBASELINE, InventoryDirection.IN, c.PhysicalQuantity,
            affectsSellable: true, InventoryOrigin.ADJUSTMENT,
            InventorySourceType.REBASELINE, epoch.Id, epoch.Id, c.OperationId,
            Reference("REB", c.OperationId), c.Actor, c.EffectiveAt,
            decimal.Zero, c.PhysicalQuantity, product.Id, null, c.Reason, epoch.Id, 1L);
        epoch.LinkBaseline(movement.Id);
        InventoryTrackingPolicy? store = await db.InventoryTrackingPolicies
            .SingleOrDefaultAsync(x => x.Scope == InventoryPolicyScope.STORE
                && x.StoreId == c.StoreId, ct);
        // oldMode stays null when the store has no STORE-scope policy yet, so the mutation records
        // a creation rather than a change.
        InventoryTrackingMode? oldMode = null;
        if (store is null)
        {
            store = new InventoryTrackingPolicy(c.TenantId,
                InventoryPolicyScope.STORE, c.StoreId, null, c.NewMode, c.Actor);
            db.Add(store);
        }
        else
        {
            oldMode = store.Mode;
            store.Change(c.NewMode, c.Actor);
        }
        var mutation = new InventoryPolicyMutation(store, oldMode, c.NewMode,
            c.Actor, Child(c.OperationId, store.Id),
            $"Rebaseline {epoch.Id}: {c.Reason}");
        var rebaseline = new InventoryRebaseline(balance, previous?.Id, epoch,
            movement.Id, policy.Mode, c.NewMode, c.PhysicalQuantity,
            c.Actor, c.ActorRole, c.Reason, c.OperationId, c.EffectiveAt);
        db.AddRange(epoch, movement, mutation, rebaseline);
        await InventoryCoordinator.AuthorizeWrite(db, ct);
        await db.SaveChangesAsync(ct);
        // The failure hook runs after SaveChanges but before commit. If it throws, the transaction
        // is disposed uncommitted and the saved rows do not persist.
        await Hit(InventoryCorrectionFailurePoint.AFTER_REBASELINE_BASELINE, ct);
        await tx.CommitAsync(ct);
        return rebaseline;
    }
    /// <summary>
    /// With prefix "REB", this gives "REB-" followed by the first 16 of the 32 hex digits,
    /// upper-cased, for 20 characters in all.
    /// </summary>
    private static string Reference(string prefix, Guid operation)
        => $"{prefix}-{operation:N}"[..20].ToUpperInvariant();
    /// <summary>
    /// XORs the two GUIDs byte by byte, so the same operation and store id always yield the same
    /// child id. The result is symmetric in a and b, and equal inputs give Guid.Empty.
    /// </summary>
    private static Guid Child(Guid a, Guid b)
    {
        Span<byte> x = stackalloc byte[16], y = stackalloc byte[16];
        a.TryWriteBytes(x); b.TryWriteBytes(y);
        for (int i = 0; i < 16; i++) x[i] ^= y[i];
        return new Guid(x);
    }
    private static void RequireManager(PlatformRole r)
    {
        // Relies on enum ordering: any role whose value is below MANAGER is rejected.
        if (r < PlatformRole.MANAGER)
            throw new UnauthorizedAccessException("Manager role or above required.");
    }
    private Task Hit(InventoryCorrectionFailurePoint p, CancellationToken ct)
        => failures?.HitAsync(p, ct) ?? Task.CompletedTask;
    private void Scope(Guid t)
    {
        // An empty tenant id is rejected even when the context's own tenant id is also empty.
        if (t == Guid.Empty || db.TenantId != t)
            throw new UnauthorizedAccessException("Tenant scope mismatch.");
    }
}
