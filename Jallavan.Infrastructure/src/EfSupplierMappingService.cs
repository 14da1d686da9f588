/*
 * Creates, changes and reads supplier-to-product mappings for one tenant, and records every write
 * as an audit mutation row keyed by the caller's operation id. Each write method follows the same
 * path: check tenant scope and manager role, hash the command into a fingerprint, return the
 * stored result if that operation id was already recorded, open a transaction, lock the rows
 * involved with SELECT ... FOR UPDATE, check version and status, change the entity, add the audit
 * row, save, optionally hit a failure-injection point, and commit. The read methods run
 * no-tracking queries against the same context and mostly filter to ACTIVE mappings.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure
{
  public sealed class EfSupplierMappingService
  {
    private FoundationDbContext _db;
    private Jallavan.Application.IClock _clock;
    /// <summary>
    /// Optional; when it is null, Hit returns a completed task and the failure points do nothing.
    /// </summary>
    private ISupplierFailureInjector _failures;
    public EfSupplierMappingService(FoundationDbContext db, Jallavan.Application.IClock clock, ISupplierFailureInjector failures = null) { _db = db; _clock = clock; _failures = failures; }
    public async System.Threading.Tasks.Task<Jallavan.Domain.SupplierProductMapping> CreateAsync(Jallavan.Application.CreateSupplierMappingCommand c, System.Threading.CancellationToken ct = default)
    {
      // Scope and the role check run before any database read, so a wrong tenant or a non-manager
      // fails before the replay table is queried.
      Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor);
      // The fingerprint covers supplier, raw item code, product, evidence, actor, reason and
      // conflicts. Reusing an OperationId with any of these changed makes Match throw instead of
      // replaying.
      string code = SupplierPolicy.ExactItemCode(c.SupplierItemCode); string fingerprint = HashCreate(c);
      // On replay, nothing is written and the mapping stored by the first call is returned.
      // Serializable isolation covers the read-then-insert collision check below.
      var prior = await _db.SupplierMappingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct); if (prior is not null){Match(prior.ContextFingerprint,fingerprint);return await _db.SupplierProductMappings.AsNoTracking().SingleAsync(x=>x.Id==prior.MappingId,ct);} await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
      // Locking the supplier row makes concurrent creates for the same supplier wait for each
      // other. The checks run in order: supplier active, product found, product active, and no
      // ACTIVE mapping with the same supplier and canonical code. A missing product is reported as
      // an access error, not as not-found.
      var supplier=await LockSupplier(c.SupplierId,ct); if(supplier.Status!=SupplierStatus.ACTIVE)throw new InvalidOperationException("SUPPLIER_INACTIVE"); var product=await _db.Products.SingleOrDefaultAsync(x=>x.Id==c.ProductId,ct)??throw new UnauthorizedAccessException("Product is outside Tenant scope or missing."); if(product.Status!=ProductStatus.ACTIVE)throw new InvalidOperationException("PRODUCT_INVALID"); if(await _db.SupplierProductMappings.AnyAsync(x=>x.SupplierId==supplier.Id&&x.CanonicalItemCode==code&&x.Status==SupplierMappingStatus.ACTIVE,ct))throw new InvalidOperationException("ACTIVE_SUPPLIER_ITEM_COLLISION");
      // The audit's before-state is the literal "ABSENT" and its old product is null. The injected
      // failure fires after SaveChanges but before commit, so disposing the uncommitted
      // transaction rolls back both the mapping and its audit row.
      var mapping=New(supplier,product,code,c.Evidence,c.OperationId,c.Actor.Reference); _db.Add(mapping); _db.Add(Audit(mapping,c.OperationId,SupplierMappingMutationAction.CREATED,c.Actor,c.Reason,fingerprint,null,product.Id,c.EvidenceAndConflicts,"ABSENT",Snapshot(mapping))); await _db.SaveChangesAsync(ct); await Hit(SupplierFailurePoint.AFTER_MAPPING_WRITE,ct);await tx.CommitAsync(ct); return mapping; }
    public async System.Threading.Tasks.Task<Jallavan.Domain.SupplierProductMapping> UpdateEvidenceAsync(Jallavan.Application.UpdateSupplierMappingEvidenceCommand c, System.Threading.CancellationToken ct = default)
    {
      // ExpectedVersion is not in the fingerprint, so a replay with a different expected version
      // still matches the first call.
      Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fingerprint=EfSupplierService.Hash(new{c.MappingId,c.Evidence,c.Actor,c.Reason,c.EvidenceAndConflicts});
      // ReadCommitted is used here because only the one mapping row is read and changed, and
      // LockMapping holds it FOR UPDATE.
      var prior=await _db.SupplierMappingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct); if(prior is not null){Match(prior.ContextFingerprint,fingerprint);return await _db.SupplierProductMappings.AsNoTracking().SingleAsync(x=>x.Id==prior.MappingId,ct);} await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,ct);
      // Version compares stored and expected values; for example, stored 3 and expected 2 throws
      // DbUpdateConcurrencyException. The snapshot is taken before UpdateEvidence, so the audit
      // holds both JSON states, and the old and new product ids are the same.
      var mapping=await LockMapping(c.MappingId,ct); Version(mapping.Version,c.ExpectedVersion); var before=Snapshot(mapping); var e=c.Evidence; mapping.UpdateEvidence(e.Description,e.Barcode,e.Amount,e.Unit,e.Drs,e.VatClassId,e.OrderUnit,e.PackageMultiplier,e.Provenance,e.SourceReference); _db.Add(Audit(mapping,c.OperationId,SupplierMappingMutationAction.EVIDENCE_UPDATED,c.Actor,c.Reason,fingerprint,mapping.ProductId,mapping.ProductId,c.EvidenceAndConflicts,before,Snapshot(mapping))); await _db.SaveChangesAsync(ct); await Hit(SupplierFailurePoint.AFTER_MAPPING_WRITE,ct);await tx.CommitAsync(ct); return mapping; }
    public async System.Threading.Tasks.Task<Jallavan.Domain.SupplierProductMapping> RelinkAsync(Jallavan.Application.RelinkSupplierMappingCommand c, System.Threading.CancellationToken ct = default)
    {
      Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fingerprint=EfSupplierService.Hash(new{c.MappingId,c.NewProductId,c.Evidence,c.Actor,c.Reason,c.EvidenceAndConflicts});
      var prior=await _db.SupplierMappingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct); if(prior is not null){Match(prior.ContextFingerprint,fingerprint);return await _db.SupplierProductMappings.AsNoTracking().SingleAsync(x=>x.Id==prior.MappingId,ct);} await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
      // The mapping is locked before its supplier. The product checks repeat those in CreateAsync,
      // but against NewProductId.
      var current=await LockMapping(c.MappingId,ct); Version(current.Version,c.ExpectedVersion); var supplier=await LockSupplier(current.SupplierId,ct); if(supplier.Status!=SupplierStatus.ACTIVE)throw new InvalidOperationException("SUPPLIER_INACTIVE"); var product=await _db.Products.SingleOrDefaultAsync(x=>x.Id==c.NewProductId,ct)??throw new UnauthorizedAccessException("Product is outside Tenant scope or missing."); if(product.Status!=ProductStatus.ACTIVE)throw new InvalidOperationException("PRODUCT_INVALID");
      // The replacement keeps the old SupplierItemCode and points back to the old mapping, and
      // Retire records replacement.Id on the old one. The retirement is flushed in its own
      // SaveChanges before the replacement and audit are added, so a failure at
      // AFTER_OLD_MAPPING_RETIRED rolls back the retirement with the transaction.
      var replacement=New(supplier,product,current.SupplierItemCode,c.Evidence,c.OperationId,c.Actor.Reference,current.Id); var before=Snapshot(current); current.Retire(c.OperationId,_clock.UtcNow,replacement.Id); await _db.SaveChangesAsync(ct); await Hit(SupplierFailurePoint.AFTER_OLD_MAPPING_RETIRED,ct); _db.Add(replacement); _db.Add(Audit(replacement,c.OperationId,SupplierMappingMutationAction.RELINKED,c.Actor,c.Reason,fingerprint,current.ProductId,product.Id,c.EvidenceAndConflicts,before,Snapshot(replacement))); await _db.SaveChangesAsync(ct); await tx.CommitAsync(ct); return replacement; }
    public async System.Threading.Tasks.Task<Jallavan.Domain.SupplierProductMapping> RetireAsync(Jallavan.Application.RetireSupplierMappingCommand c, System.Threading.CancellationToken ct = default)
    {
      // The fingerprint covers only mapping id, actor and reason.
      Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fingerprint=EfSupplierService.Hash(new{c.MappingId,c.Actor,c.Reason});
      var prior=await _db.SupplierMappingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct); if(prior is not null){Match(prior.ContextFingerprint,fingerprint);return await _db.SupplierProductMappings.AsNoTracking().SingleAsync(x=>x.Id==prior.MappingId,ct);} await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,ct);
      // The audit has no new product and an empty "[]" evidence list, and no failure point is hit.
      var mapping=await LockMapping(c.MappingId,ct); Version(mapping.Version,c.ExpectedVersion); var before=Snapshot(mapping); mapping.Retire(c.OperationId,_clock.UtcNow); _db.Add(Audit(mapping,c.OperationId,SupplierMappingMutationAction.RETIRED,c.Actor,c.Reason,fingerprint,mapping.ProductId,null,"[]",before,Snapshot(mapping))); await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return mapping; }
    public async System.Threading.Tasks.Task<Jallavan.Domain.SupplierProductMapping> SetPreferredAsync(Jallavan.Application.SetPreferredSupplierMappingCommand c, System.Threading.CancellationToken ct = default)
    {
      // The try block spans the whole method so that PostgreSQL serialization failures (40001) and
      // deadlocks (40P01) surface as DbUpdateConcurrencyException, the same type the stale-version
      // check throws.
      try
      {
        Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fingerprint=EfSupplierService.Hash(new{c.MappingId,c.Actor,c.Reason});
        var prior=await _db.SupplierMappingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct); if(prior is not null){Match(prior.ContextFingerprint,fingerprint);return await _db.SupplierProductMappings.AsNoTracking().SingleAsync(x=>x.Id==prior.MappingId,ct);} await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // This unlocked read only finds the product id; whether the mapping is active is checked
        // after locking.
        var requested=await _db.SupplierProductMappings.AsNoTracking().SingleAsync(x=>x.Id==c.MappingId,ct);
        // Every active mapping of the product is locked in id order, so concurrent calls take
        // their row locks in the same sequence.
        var mappings=await _db.SupplierProductMappings.FromSqlInterpolated(
          $"SELECT * FROM jallavan.supplier_product_mappings WHERE tenant_id={c.TenantId} AND product_id={requested.ProductId} AND status='ACTIVE' ORDER BY id FOR UPDATE")
          .ToListAsync(ct);
        // A requested mapping that is not among the locked active rows, for example one already
        // retired, is rejected here.
        var target=mappings.SingleOrDefault(x=>x.Id==c.MappingId)??throw new InvalidOperationException("Preferred mapping is not active.");
        Version(target.Version,c.ExpectedVersion);
        if((await LockSupplier(target.SupplierId,ct)).Status!=SupplierStatus.ACTIVE)throw new InvalidOperationException("Preferred mapping is not eligible.");
        foreach(var other in mappings.Where(x=>x.IsPreferred&&x.Id!=target.Id))other.SetPreferred(false);
        // The cleared flags are saved in a separate SaveChanges before the target is changed, and
        // the AFTER_PREFERRED_CLEARED failure point sits between the two writes.
        await _db.SaveChangesAsync(ct); await Hit(SupplierFailurePoint.AFTER_PREFERRED_CLEARED,ct);
        target.SetPreferred(true);
        // Before and after states are fixed strings rather than JSON snapshots.
        _db.Add(Audit(target,c.OperationId,SupplierMappingMutationAction.PREFERRED_SET,c.Actor,c.Reason,
          fingerprint,target.ProductId,target.ProductId,"[]","NOT_PREFERRED","PREFERRED"));
        await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
        return target;
      }
      catch(PostgresException ex) when(ex.SqlState=="40001"||ex.SqlState=="40P01")
      {
        throw new DbUpdateConcurrencyException("Concurrent preferred Supplier Mapping change lost the serialization race.",ex);
      }
    }
    public async System.Threading.Tasks.Task ClearPreferredAsync(
      Jallavan.Application.ClearPreferredSupplierCommand c,
      System.Threading.CancellationToken ct = default)
    {
      Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor);
      // This fingerprint is keyed by product, not mapping, because the command names no mapping.
      var fingerprint=EfSupplierService.Hash(new{ProductId=c.ProductId,Actor=c.Actor,Reason=c.Reason});
      var prior=await _db.SupplierMappingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
      // A replayed clear returns without a value, since nothing needs to be handed back.
      if(prior is not null){Match(prior.ContextFingerprint,fingerprint);return;}
      await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
      // SingleOrDefaultAsync returns null when no active preferred row exists, which becomes
      // NO_PREFERRED_MAPPING, and it throws if more than one matches.
      var mapping=await _db.SupplierProductMappings.FromSqlInterpolated(
        $"SELECT * FROM jallavan.supplier_product_mappings WHERE tenant_id={c.TenantId} AND product_id={c.ProductId} AND status='ACTIVE' AND is_preferred FOR UPDATE")
        .SingleOrDefaultAsync(ct)??throw new InvalidOperationException("NO_PREFERRED_MAPPING");
      mapping.SetPreferred(false);
      _db.Add(Audit(mapping,c.OperationId,SupplierMappingMutationAction.PREFERRED_CLEARED,c.Actor,c.Reason,
        fingerprint,mapping.ProductId,mapping.ProductId,"[]","PREFERRED","NOT_PREFERRED"));
      await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Returns null when no active mapping exists for the canonical code, and throws if more than
    /// one is active.
    /// </summary>
    public async System.Threading.Tasks.Task<Jallavan.Domain.SupplierProductMapping?> GetCurrentAsync(System.Guid tenantId, System.Guid supplierId, string itemCode, System.Threading.CancellationToken ct = default){Scope(tenantId);string code=SupplierPolicy.ExactItemCode(itemCode);return await _db.SupplierProductMappings.AsNoTracking().SingleOrDefaultAsync(x=>x.SupplierId==supplierId&&x.CanonicalItemCode==code&&x.Status==SupplierMappingStatus.ACTIVE,ct);}
    /// <summary>
    /// Includes every status. Rows are ordered by ValidFrom, with Id breaking ties so equal
    /// timestamps keep a stable order.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<SupplierMappingHistoryItem>> GetHistoryAsync(System.Guid tenantId,System.Guid supplierId,string itemCode,System.Threading.CancellationToken ct=default){Scope(tenantId);string code=SupplierPolicy.ExactItemCode(itemCode);return await _db.SupplierProductMappings.AsNoTracking().Where(x=>x.SupplierId==supplierId&&x.CanonicalItemCode==code).OrderBy(x=>x.ValidFrom).ThenBy(x=>x.Id).Select(x=>new SupplierMappingHistoryItem(x.Id,x.ProductId,x.Status,x.ValidFrom,x.ValidUntil,x.ReplacesMappingId,x.ReplacedByMappingId,x.IsPreferred,x.Version)).ToListAsync(ct);}
    /// <summary>
    /// Sorting IsPreferred descending puts the preferred mapping first, then the rest by supplier
    /// and item code.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Jallavan.Domain.SupplierProductMapping>> GetProductSuppliersAsync(System.Guid tenantId,System.Guid productId,System.Threading.CancellationToken ct=default){Scope(tenantId);return await _db.SupplierProductMappings.AsNoTracking().Where(x=>x.ProductId==productId&&x.Status==SupplierMappingStatus.ACTIVE).OrderByDescending(x=>x.IsPreferred).ThenBy(x=>x.SupplierId).ThenBy(x=>x.SupplierItemCode).ToListAsync(ct);}
    /// <summary>
    /// Skip must be at least 0 and take from 1 to 500; for example, take 500 passes and take 501
    /// throws. Ordering by code then Id keeps pages stable between calls.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Jallavan.Domain.SupplierProductMapping>> GetAssortmentAsync(System.Guid tenantId,System.Guid supplierId,int skip,int take,System.Threading.CancellationToken ct=default){Scope(tenantId);if(skip<0||take<1||take>500)throw new ArgumentOutOfRangeException();return await _db.SupplierProductMappings.AsNoTracking().Where(x=>x.SupplierId==supplierId&&x.Status==SupplierMappingStatus.ACTIVE).OrderBy(x=>x.SupplierItemCode).ThenBy(x=>x.Id).Skip(skip).Take(take).ToListAsync(ct);}
    /// <summary>
    /// The same code fills both the item-code and canonical-code arguments, and the timestamp comes
    /// from the injected clock.
    /// </summary>
    private SupplierProductMapping New(Supplier s,TenantProduct p,string code,SupplierMappingEvidence e,System.Guid op,string actor,System.Guid? replaces=null)=>new(s,p,code,code,e.Description,e.Barcode,e.Amount,e.Unit,e.Drs,e.VatClassId,e.OrderUnit,e.PackageMultiplier,e.Provenance,e.SourceReference,op,actor,_clock.UtcNow,replaces);
    /// <summary>
    /// A blank or whitespace evidence string is stored as "[]". The record time is read from
    /// DateTimeOffset.UtcNow, not from the injected clock.
    /// </summary>
    private static SupplierMappingMutation Audit(SupplierProductMapping m,System.Guid op,SupplierMappingMutationAction action,SupplierActor actor,string reason,string fp,System.Guid? oldProduct,System.Guid? newProduct,string evidence,string before,string after)=>new(m.TenantId,m.SupplierId,m.Id,op,action,actor.Reference,actor.Role,reason,fp,oldProduct,newProduct,string.IsNullOrWhiteSpace(evidence)?"[]":evidence,before,after,DateTimeOffset.UtcNow);
    /// <summary>
    /// The raw query filters by id only, and SingleAsync throws when no row matches.
    /// </summary>
    private async System.Threading.Tasks.Task<Supplier> LockSupplier(System.Guid id,System.Threading.CancellationToken ct)=>await _db.Suppliers.FromSqlInterpolated($"SELECT * FROM jallavan.suppliers WHERE id={id} FOR UPDATE").SingleAsync(ct);
    private async System.Threading.Tasks.Task<SupplierProductMapping> LockMapping(System.Guid id,System.Threading.CancellationToken ct)=>await _db.SupplierProductMappings.FromSqlInterpolated($"SELECT * FROM jallavan.supplier_product_mappings WHERE id={id} FOR UPDATE").SingleAsync(ct);
    /// <summary>
    /// Serializes the listed fields to JSON for the audit's before and after columns.
    /// </summary>
    private static string Snapshot(SupplierProductMapping m)=>JsonSerializer.Serialize(new{m.Id,m.SupplierId,m.SupplierItemCode,m.ProductId,m.Status,m.IsPreferred,m.PackageMultiplier,m.OrderUnit,m.SupplierBarcode,m.AmountEvidence,m.UnitEvidence,m.DrsEvidence,m.VatClassEvidence,m.ValidFrom,m.ValidUntil,m.Version});
    private static string HashCreate(CreateSupplierMappingCommand c)=>EfSupplierService.Hash(new{c.SupplierId,c.SupplierItemCode,c.ProductId,c.Evidence,c.Actor,c.Reason,c.EvidenceAndConflicts});
    /// <summary>
    /// Any difference between the stored and recomputed fingerprints is treated as an access
    /// violation.
    /// </summary>
    private static void Match(string a,string b){if(a!=b)throw new UnauthorizedAccessException("Operation replay context mismatch.");}
    private static void Version(long actual,long expected){if(actual!=expected)throw new DbUpdateConcurrencyException("Stale Supplier Mapping version.");}
    /// <summary>
    /// Rejects Guid.Empty as well as any tenant other than the one the context was created for.
    /// </summary>
    private void Scope(System.Guid t){if(t==System.Guid.Empty||_db.TenantId!=t)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
    /// <summary>
    /// The null-conditional call yields null when no injector is set, and ?? replaces it with a
    /// completed task.
    /// </summary>
    private System.Threading.Tasks.Task Hit(SupplierFailurePoint p,System.Threading.CancellationToken ct)=>_failures?.HitAsync(p,ct)??System.Threading.Tasks.Task.CompletedTask;
  }
}
