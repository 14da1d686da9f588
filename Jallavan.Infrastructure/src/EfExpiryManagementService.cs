/*
 * Lists a store's lots that are near or past expiry, keeps EXPIRY_WARNING advisories in step with
 * that list, and records disposal of expired lot quantity. GetExpiringStockAsync joins the
 * current-epoch projections of active lot authorities with their lots and resolved policies.
 * EvaluateStoreAsync and the count build on that list. DisposeAsync books a product loss movement
 * and a lot effect in one serializable transaction, replayable by operation id. Every public
 * method first calls Scope, which checks the tenant against the context's tenant.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfExpiryManagementService
{
    /// <summary>
    /// The failure injector and feature service are optional; when either is null, its hook or
    /// feature check is skipped.
    /// </summary>
    private FoundationDbContext _db; private IClock _clock; private ILotFailureInjector? _failures; private IEffectiveFeatureService? _features;
    public EfExpiryManagementService(FoundationDbContext db,IClock clock,ILotFailureInjector? failures=null,IEffectiveFeatureService? features=null){_db=db;_clock=clock;_failures=failures;_features=features;}
    public async Task<IReadOnlyList<ExpiringStockItem>> GetExpiringStockAsync(Guid tenantId,Guid storeId,LotActor actor,bool activeAlertsOnly=false,CancellationToken ct=default)
    {
        Scope(tenantId);LotAuthorization.RequireManager(actor);
        // "Today" is the calendar date in the store's own time zone, so a UTC instant late in the
        // day can already fall on the next local date.
        var store=await _db.Stores.AsNoTracking().SingleAsync(x=>x.Id==storeId,ct);var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(store.Timezone)).Date);
        var authorities=await _db.LotAuthorities.AsNoTracking().Where(x=>x.StoreId==storeId&&x.State==LotAuthorityState.ACTIVE&&x.CurrentEpochId!=null).ToListAsync(ct);var epochs=authorities.Select(x=>x.CurrentEpochId!.Value).Distinct().ToArray();
        // Empty epoch or projection sets skip the query. Only projections with positive remaining
        // quantity count, and lots are limited to this store.
        var projections=epochs.Length==0?[]:await _db.LotProjections.AsNoTracking().Where(x=>epochs.Contains(x.AuthorityEpochId)&&x.RemainingQuantity>0).ToListAsync(ct);var lots=projections.Count==0?[]:await _db.InventoryLots.AsNoTracking().Where(x=>x.StoreId==storeId&&projections.Select(p=>p.LotId).Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
        // epochProduct maps each current epoch to its product. ToDictionary needs every current
        // epoch id to belong to one authority only.
        var epochProduct=authorities.ToDictionary(x=>x.CurrentEpochId!.Value,x=>x.ProductId);var policies=await new EfLotPolicyResolver(_db).ResolveAsync(tenantId,storeId,epochProduct.Values.Distinct(),ct);
        var result=new List<ExpiringStockItem>();
        // Projections whose lot is absent from the store, or has no expiry date, are skipped. Days
        // until expiry is a day-number difference: expiry on the 10th seen on the 7th gives 3, and
        // past expiry it is negative.
        foreach(var p in projections){if(!lots.TryGetValue(p.LotId,out var lot)||lot.ExpiryDate is not{} expiry)continue;var policy=policies[epochProduct[p.AuthorityEpochId]];var b=LotExpiryRules.Band(expiry,today,policy.WarningDays,policy.CriticalDays);if(activeAlertsOnly&&b==ExpiryWarningBand.NONE)continue;result.Add(new(tenantId,storeId,epochProduct[p.AuthorityEpochId],lot.Id,expiry,expiry.DayNumber-today.DayNumber,p.RemainingQuantity,b,p.AuthorityEpochId,null,null));}
        // Expired items come first, then those with the fewest days left. Product and lot ids
        // break ties so the order is deterministic.
        return result.OrderBy(x=>x.Band==ExpiryWarningBand.EXPIRED?0:1).ThenBy(x=>x.DaysUntilExpiry).ThenBy(x=>x.ProductId).ThenBy(x=>x.LotId).ToArray();
    }
    /// <summary>
    /// Counts only items whose band is not NONE, because the listing is asked for active alerts
    /// only.
    /// </summary>
    public async Task<int> GetExpiryWarningCountAsync(Guid tenantId,Guid storeId,LotActor actor,CancellationToken ct=default)=>(await GetExpiringStockAsync(tenantId,storeId,actor,true,ct)).Count;
    public async Task<IReadOnlyList<CommercialAdvisory>> EvaluateStoreAsync(Guid tenantId,Guid storeId,LotActor actor,Guid operationId,CancellationToken ct=default)
    {
        Scope(tenantId);LotAuthorization.RequireManager(actor); if(_features!=null)await _features.RequireEnabledAsync(tenantId,storeId,"EXPIRY_MANAGEMENT",_clock.UtcNow,ct);
        // The listing is read before the transaction and lock are taken.
        var physical=await GetExpiringStockAsync(tenantId,storeId,actor,true,ct);
        await using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        // The transaction-scoped advisory lock, keyed on tenant, store and a fixed suffix,
        // serializes concurrent evaluations of the same store so two runs cannot both obsolete and
        // re-raise the same lot's advisories (the existing advisories are read only once it is
        // held); it is released at commit or rollback.
        await _db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({tenantId.ToString()+storeId.ToString()+"EXPIRY"},0))",ct);
        // All expiry advisories for the store are loaded, whatever their status, so an earlier
        // non-active advisory with the same fingerprint is found too.
        var current=await _db.CommercialAdvisories.Where(x=>x.StoreId==storeId&&x.Type==CommercialAdvisoryType.EXPIRY_WARNING).ToListAsync(ct);var output=new List<CommercialAdvisory>();
        // The fingerprint is a SHA-256 hex of the serialized evidence, so any change in band,
        // quantity, policy material version or epoch yields a new one. Other active advisories for
        // the lot are obsoleted. A matching advisory is returned only if still active; a matching
        // inactive one is not re-raised. Mutation ids come from Child(operationId, advisory id),
        // so rerunning one operation produces the same ids.
        foreach(var item in physical){var policy=(await new EfLotPolicyResolver(_db).ResolveAsync(tenantId,storeId,new[]{item.ProductId},ct))[item.ProductId];var fp=Hash(new{tenantId,storeId,item.ProductId,item.LotId,item.ExpiryDate,item.Band,item.RemainingQuantity,policy.MaterialVersion,item.AuthorityEpochId});var ex=current.SingleOrDefault(x=>x.LotId==item.LotId&&x.EvidenceFingerprint==fp);foreach(var stale in current.Where(x=>x.LotId==item.LotId&&x.Status==CommercialAdvisoryStatus.ACTIVE&&x!=ex)){stale.Obsolete(_clock.UtcNow,null);_db.Add(new CommercialAdvisoryMutation(stale,Child(operationId,stale.Id),CommercialAdvisoryMutationAction.OBSOLETED,"system:expiry-evaluator",PlatformRole.ADMIN,"Material expiry state changed",CommercialAdvisoryStatus.ACTIVE,CommercialAdvisoryStatus.OBSOLETE,_clock.UtcNow));}if(ex!=null){if(ex.Status==CommercialAdvisoryStatus.ACTIVE)output.Add(ex);continue;}
        // Only the source type and the JSON payload slots of the evidence are filled; the payload
        // carries its own schema version tag.
        var evidence=JsonSerializer.Serialize(new{schemaVersion="jallavan.expiry-warning.v1",item.LotId,item.ExpiryDate,item.DaysUntilExpiry,item.RemainingQuantity,item.Band,item.AuthorityEpochId}); var ev=new CommercialAdvisoryEvidence(null,null,null,null,null,null,null,null,null,null,null,"LOT_AUTHORITY",evidence);
        // EXPIRED maps to CRITICAL, RED to WARNING, and any other band to ATTENTION. The creation
        // mutation is attributed to the calling actor.
        var advisory=new CommercialAdvisory(tenantId,storeId,item.ProductId,CommercialAdvisoryType.EXPIRY_WARNING,item.Band==ExpiryWarningBand.EXPIRED?CommercialAdvisorySeverity.CRITICAL:item.Band==ExpiryWarningBand.RED?CommercialAdvisorySeverity.WARNING:CommercialAdvisorySeverity.ATTENTION,fp,policy.MaterialVersion,null,null,null,null,ev,_clock.UtcNow,item.LotId); _db.AddRange(advisory,new CommercialAdvisoryMutation(advisory,Child(operationId,advisory.Id),CommercialAdvisoryMutationAction.CREATED,actor.Reference,actor.Role,null,null,CommercialAdvisoryStatus.ACTIVE,_clock.UtcNow)); output.Add(advisory);
        }
        // Active lot advisories whose lot no longer appears in the listing, because its quantity
        // reached zero, it left the warning bands or its lot or authority is gone, are retired here.
        var visible=physical.Select(x=>x.LotId).ToHashSet();foreach(var stale in current.Where(x=>x.Status==CommercialAdvisoryStatus.ACTIVE&&x.LotId!=null&&!visible.Contains(x.LotId.Value))){stale.Obsolete(_clock.UtcNow,null);_db.Add(new CommercialAdvisoryMutation(stale,Child(operationId,stale.Id),CommercialAdvisoryMutationAction.OBSOLETED,"system:expiry-evaluator",PlatformRole.ADMIN,"Lot no longer has warning quantity",CommercialAdvisoryStatus.ACTIVE,CommercialAdvisoryStatus.OBSOLETE,_clock.UtcNow));}
        // The failure hook runs after the save but before commit, so a failure injected there
        // rolls back every write of the run.
        await _db.SaveChangesAsync(ct);await Hit(LotFailurePoint.AFTER_ADVISORY_WRITE,ct);await tx.CommitAsync(ct);return output;
    }
    public async Task<ExpiryDisposal> DisposeAsync(DisposeExpiredLotCommand c,CancellationToken ct=default)
    {
        Scope(c.TenantId);LotAuthorization.RequireManager(c.Actor);if(_features!=null)await _features.RequireEnabledAsync(c.TenantId,c.StoreId,"EXPIRY_MANAGEMENT",_clock.UtcNow,ct);
        // Replay lookup by OperationId happens before any transaction or lock.
        InventoryQuantity.ValidatePositive(c.Quantity);var replay=await _db.ExpiryDisposals.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        // A repeated operation id with a different lot or quantity is refused. A match returns the
        // stored disposal and writes nothing.
        if(replay!=null){if(replay.LotId!=c.LotId||replay.Quantity!=c.Quantity)throw new UnauthorizedAccessException("Disposal replay context mismatch.");return replay;}
        // Locks are taken in a fixed order: product balance, then the authority row, then the lot
        // projection row.
        await using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var balance=(await InventoryCoordinator.LockAsync(_db,c.StoreId,new[]{c.ProductId},ct))[c.ProductId];
        // Disposal needs an active authority with a current epoch; otherwise it fails with
        // LOT_BASELINE_REQUIRED.
        var authority=await _db.LotAuthorities.FromSqlInterpolated($"SELECT * FROM jallavan.lot_authorities WHERE store_id={c.StoreId} AND product_id={c.ProductId} FOR UPDATE").SingleAsync(ct);if(authority.State!=LotAuthorityState.ACTIVE||authority.CurrentEpochId is not{} epoch)throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
        // The lot must belong to the given store and product. Expiry is judged against the
        // store-local date.
        var lot=await _db.InventoryLots.SingleAsync(x=>x.Id==c.LotId&&x.StoreId==c.StoreId&&x.ProductId==c.ProductId,ct);var store=await _db.Stores.AsNoTracking().SingleAsync(x=>x.Id==c.StoreId,ct);var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(store.Timezone)).Date);if(lot.ExpiryDate is not{} expiry||!LotExpiryRules.IsExpired(expiry,today))throw new InvalidOperationException("LOT_NOT_EXPIRED");
        // The projection of the current epoch is locked. The quantity is checked against it before
        // the balance is moved.
        var doc=await _db.LotProjections.FromSqlInterpolated($"SELECT * FROM jallavan.lot_projections WHERE authority_epoch_id={epoch} AND lot_id={c.LotId} FOR UPDATE").SingleAsync(ct);var oldRemaining=doc.RemainingQuantity;if(oldRemaining<c.Quantity)throw new InvalidOperationException("INSUFFICIENT_LOT_QUANTITY");var oldProduct=balance.Quantity;
        // The reference is "EXP-" plus the 32-hex-digit operation id cut to 20 characters, that is
        // "EXP-" and the first 16 hex digits.
        var movement=InventoryCoordinator.Apply(balance,InventoryMovementType.LOSS_OUT,InventoryDirection.OUT,c.Quantity,InventoryOrigin.ADJUSTMENT,InventorySourceType.LOSS,c.OperationId,c.OperationId,c.OperationId,$"EXP-{c.OperationId:N}".Substring(0,20),c.Actor.Reference,_clock.UtcNow,c.ProductId,null,$"EXPIRY_DISPOSAL; Lot:{c.LotId}; {c.Reason}");
        // The projection delta supplies the sequence and before/after quantities recorded on the
        // lot effect.
        var replayDelta=doc.Apply(InventoryDirection.OUT,c.Quantity);var effect=new LotQuantityEffect(c.TenantId,c.StoreId,c.ProductId,authority.CurrentEpochId!.Value,LotEffectTarget.LOT,c.LotId,replayDelta.Sequence,LotEffectType.EXPIRY_DISPOSAL_OUT,InventoryDirection.OUT,c.Quantity,replayDelta.Before,replayDelta.After,LotEffectSourceType.EXPIRY_DISPOSAL,c.OperationId,c.LotId,c.OperationId,$"EXPIRY_DISPOSAL:{c.OperationId:N}:LOT:{c.LotId:N}",c.Actor.Reference,_clock.UtcNow,c.Reason);
        // Before and after quantities are stored for both the lot and the product balance.
        var disposal=new ExpiryDisposal(c.TenantId,c.StoreId,c.ProductId,c.LotId,authority.CurrentEpochId!.Value,movement.Id,effect.Id,c.SourceAdvisoryId,c.Quantity,lot.ExpiryDate.Value,oldRemaining,replayDelta.After,oldProduct,balance.Quantity,c.OperationId,c.Actor.Reference,c.Actor.Role,c.Reason,_clock.UtcNow);
        // Both coordinators authorize the pending writes before saving. The failure hook again
        // sits between save and commit.
        _db.AddRange(movement,effect,disposal);await InventoryCoordinator.AuthorizeWrite(_db,ct);await LotCoordinator.AuthorizeWrite(_db,ct);await _db.SaveChangesAsync(ct);await Hit(LotFailurePoint.AFTER_DISPOSAL_PRODUCT_MOVEMENT,ct);await tx.CommitAsync(ct);return disposal;
    }
    private Task Hit(LotFailurePoint p,CancellationToken ct)=>_failures?.HitAsync(p,ct)??Task.CompletedTask;
    /// <summary>
    /// Derives a deterministic GUID by concatenating both GUIDs' 16 bytes, hashing with SHA-256 and
    /// keeping the first 16 bytes. The same ordered pair always gives the same id, and swapping
    /// them gives a different one.
    /// </summary>
    private static Guid Child(Guid a,Guid b)
    {
        Span<byte> s = stackalloc byte[32];a.TryWriteBytes(s[..16]);b.TryWriteBytes(s[16..]);return new Guid(SHA256.HashData(s)[..16]);
    }private static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(x))));
    /// <summary>
    /// Rejects an empty tenant id and any id that differs from the context's tenant.
    /// </summary>
    private void Scope(Guid id){if(id==Guid.Empty||_db.TenantId!=id)throw new UnauthorizedAccessException();}
}
