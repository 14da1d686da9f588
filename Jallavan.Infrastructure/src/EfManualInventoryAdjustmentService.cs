/*
 * Records a manager's manual stock adjustment for one product in one store, keyed by the command's
 * operation id so a repeated request returns the first result. Checks on tenant, role, quantity
 * and direction run first; a stored adjustment with the same operation id ends the call.
 * Otherwise, inside one read-committed transaction, it resolves tracking and lot policy, locks the
 * balance, applies a movement, records the adjustment and any lot or shortage changes, and saves.
 * It then adds a sync change carrying the balance's new version and saves again before the
 * optional failure hook and commit.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfManualInventoryAdjustmentService
{
    /// <summary>
    /// One context is passed to every resolver and coordinator, so all their reads and writes share
    /// the transaction opened on it.
    /// </summary>
    FoundationDbContext dbInstance;
    IInventoryCorrectionFailureInjector? correctionFailureInjector;
    public EfManualInventoryAdjustmentService(FoundationDbContext db, IInventoryCorrectionFailureInjector? failures = null)
    {
        dbInstance = db;
        correctionFailureInjector = failures;
    }
    public async Task<ManualInventoryAdjustment> AdjustAsync(ManualAdjustmentCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId); RequireManager(c.ActorRole); InventoryQuantity.ValidatePositive(c.Quantity);
        if (c.Direction is not (InventoryDirection.IN or InventoryDirection.OUT)) throw new ArgumentException();
        // This replay lookup runs before any transaction or lock, so a repeat returns without
        // touching the balance.
        var existing = await dbInstance.ManualInventoryAdjustments.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if (existing != null)
        {
            // A reused operation id with different store, product, direction, quantity or reason
            // is rejected rather than returned; the note is not compared.
            if (existing.StoreId!=c.StoreId||existing.ProductId!=c.ProductId||existing.Direction!=c.Direction||existing.Quantity!=c.Quantity||existing.Reason!=c.Reason) throw new UnauthorizedAccessException("Adjustment operation context mismatch.");
            return existing;
        }
        await using var tx = await dbInstance.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
        var policy=(await new EfInventoryPolicyResolver(dbInstance).ResolveAsync(c.TenantId,c.StoreId,new[]{c.ProductId},ct))[c.ProductId];
        if (policy.Mode==InventoryTrackingMode.NOT_TRACKED) throw new InvalidOperationException("INVENTORY_NOT_TRACKED");
        var lotPolicy=(await new EfLotPolicyResolver(dbInstance).ResolveAsync(c.TenantId,c.StoreId,new[]{c.ProductId},ct))[c.ProductId];
        // The balance is locked before the epoch is read and the movement applied, so the quantity
        // and version it carries come from the locked row.
        var balance=(await InventoryCoordinator.LockAsync(dbInstance,c.StoreId,[c.ProductId],ct))[c.ProductId];
        // SingleAsync throws if the balance's current epoch is not ACTIVE, which aborts the
        // adjustment.
        var epoch=await dbInstance.InventoryTrackingEpochs.SingleAsync(x=>x.Id==balance.CurrentTrackingEpochId&&x.Status==InventoryTrackingEpochStatus.ACTIVE,ct);
        var movement=InventoryCoordinator.Apply(balance,c.Direction==InventoryDirection.IN?InventoryMovementType.ADJUSTMENT_IN:InventoryMovementType.ADJUSTMENT_OUT,c.Direction,c.Quantity,InventoryOrigin.ADJUSTMENT,InventorySourceType.MANUAL_ADJUSTMENT,c.OperationId,c.OperationId,c.OperationId,Reference("ADJ",c.OperationId),c.Actor,c.EffectiveAt,c.ProductId,null,$"{c.Reason}; {c.Note}");
        var adjustment=new ManualInventoryAdjustment(balance,epoch,movement.Id,c.Direction,c.Quantity,c.Reason,c.Actor,c.ActorRole,c.OperationId,movement.SourceReference,c.EffectiveAt,c.Note);
        dbInstance.AddRange(movement,adjustment);
        // Null lot allocations become an empty list; the returned flag decides whether the lot
        // write check runs later.
        var lotChanged=await LotCoordinator.ApplyAdjustmentAsync(dbInstance,c.TenantId,c.StoreId,c.ProductId,c.Direction,c.Quantity,c.LotAllocations??[],lotPolicy,balance,c.OperationId,c.Actor,c.EffectiveAt,ct);
        if (c.ResolveShortageId is Guid resolveShortageId)
        {
            var s=await dbInstance.InventoryShortages.SingleAsync(x=>x.Id==resolveShortageId,ct);
            if (s.StoreId!=c.StoreId||s.ProductId!=c.ProductId) throw new UnauthorizedAccessException("Shortage scope mismatch.");
            // The resolution id comes from Child(operation, shortage), so a replay yields the same
            // id.
            dbInstance.Add(new InventoryShortageResolution(s,InventoryShortageResolutionState.RESOLVED,c.Actor,c.ActorRole,"Resolved by reviewed Manual Adjustment",Child(c.OperationId,s.Id),null,adjustment.Id));
        }
        await InventoryCoordinator.AuthorizeWrite(dbInstance,ct);
        if (lotChanged) await LotCoordinator.AuthorizeWrite(dbInstance,ct);
        await dbInstance.SaveChangesAsync(ct);
        // The balance as devices receive it, saved after the movement so it carries the balance's
        // new version; its operation id is the one the POS derives to find this adjustment again.
        dbInstance.Add(new CentralSyncChange(c.TenantId,"PRODUCT_INVENTORY",c.ProductId,balance.Version,System.Text.Json.JsonSerializer.Serialize(new{StoreId=c.StoreId,Quantity=balance.Quantity,AdjustmentOperationId=c.OperationId}),DateTimeOffset.UtcNow,ProjectionOperation(c.OperationId),c.StoreId,c.Origin?.TerminalId,c.Origin?.DeviceId,c.EffectiveAt));
        await dbInstance.SaveChangesAsync(ct);
        // The hook fires after both saves but before commit; a thrown failure disposes the
        // transaction uncommitted and rolls everything back.
        await Hit(InventoryCorrectionFailurePoint.AFTER_MANUAL_MOVEMENT,ct);
        await tx.CommitAsync(ct);
        return adjustment;
    }
    /// <summary>
    /// "ADJ-" plus 32 hex digits is cut to 20 characters, keeping 16 hex digits; an id starting
    /// 0123456789abcdef gives "ADJ-0123456789ABCDEF".
    /// </summary>
    static string Reference(string prefix,Guid operation)=>($"{prefix}-{operation:N}").Substring(0,20).ToUpperInvariant();
    /// <summary>
    /// The first 16 bytes of SHA-256 over the operation id's bytes followed by "inventory-projection".
    /// </summary>
    public static Guid ProjectionOperation(Guid operation)=>new(System.Security.Cryptography.SHA256.HashData([..operation.ToByteArray(),..System.Text.Encoding.UTF8.GetBytes("inventory-projection")])[..16]);
    /// <summary>
    /// XOR of the two ids' bytes, so Child(a,b) equals Child(b,a), and equal inputs give
    /// Guid.Empty.
    /// </summary>
    static Guid Child(Guid a,Guid b){Span<byte> x=stackalloc byte[16];a.TryWriteBytes(x);Span<byte> y=stackalloc byte[16];b.TryWriteBytes(y);for(int i=0;i<16;i++) x[i]^=y[i];return new Guid(x);}
    /// <summary>
    /// Relies on enum order: any role value below MANAGER is refused.
    /// </summary>
    static void RequireManager(PlatformRole r){if(r<PlatformRole.MANAGER) throw new UnauthorizedAccessException("Manager role or above required.");}
    /// <summary>
    /// With no injector this returns a completed task, so the call is a no-op.
    /// </summary>
    Task Hit(InventoryCorrectionFailurePoint p,CancellationToken ct)=>correctionFailureInjector?.HitAsync(p,ct)??Task.CompletedTask;
    /// <summary>
    /// An empty tenant id is refused even if the context's tenant is also empty.
    /// </summary>
    void Scope(Guid t){if(t==Guid.Empty||dbInstance.TenantId!=t)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
}
