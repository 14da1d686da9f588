/*
 * Answers supplier-item questions for one tenant through an EF Core context: what a supplier item
 * code is mapped to now, which tenant products could match it, and whether receiving can use the
 * mapping. Every public method first checks that the requested tenant is the tenant the context is
 * bound to. AnalyzeAsync either reports conflicts against an active mapping or scores candidate
 * products. OpenReviewAsync stores that analysis as a review row that is deduplicated by operation
 * id and evidence fingerprint. DecideReviewAsync later closes the review inside a serializable
 * transaction and, for a mapping decision, creates the active mapping and its audit mutation.
 */
namespace Jallavan.Infrastructure;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;
/// <summary>
/// The failure injector is optional, and when it is null every failure point in Hit does nothing.
/// </summary>
public sealed class EfSupplierMappingAnalysisService(FoundationDbContext db, IClock clock, ISupplierFailureInjector? failures = null)
{
/// <summary>
/// These fields hold the primary constructor arguments, so every method uses the same context,
/// clock and injector.
/// </summary>
private FoundationDbContext db = db; private IClock clock = clock; private ISupplierFailureInjector? failures = failures;
public async Task<SupplierMappingAnalysis> AnalyzeAsync(Guid tenantId, Guid supplierId, SupplierItemProbe probe,CancellationToken ct=default)
{
 // The raw supplier code is normalized by SupplierPolicy.ExactItemCode, so lookups compare against
 // the stored CanonicalItemCode and not the text as received.
 Scope(tenantId);string code=SupplierPolicy.ExactItemCode(probe.SupplierItemCode);
 // SingleAsync throws when no supplier row with this id can be read, so an unknown supplier ends
 // the analysis with an exception.
 var supplier=await db.Suppliers.AsNoTracking().SingleAsync(x=>x.Id==supplierId,ct);
 // Only an ACTIVE mapping counts here. If more than one active row exists for the code,
 // SingleOrDefaultAsync throws.
 var current=await db.SupplierProductMappings.AsNoTracking().SingleOrDefaultAsync(x=>x.SupplierId==supplierId&&x.CanonicalItemCode==code&&x.Status==SupplierMappingStatus.ACTIVE,ct);
 // When a mapping already exists, no candidates are scored. The last flag is true if any conflict
 // is CRITICAL or if the supplier or product is not ACTIVE.
 if(current!=null){var product=await db.Products.AsNoTracking().SingleAsync(x=>x.Id==current.ProductId,ct);var conflicts=Conflicts(probe,current,product);return new(supplierId,code,current.Id,current.ProductId,[],[],conflicts,conflicts.Any(x=>x.Severity==SupplierConflictSeverity.CRITICAL)||supplier.Status!=SupplierStatus.ACTIVE||product.Status!=ProductStatus.ACTIVE);}
 // The exact-barcode lookup runs only when the probe carries a barcode, so without one no
 // candidate can be marked as an exact match.
 var catalog=new EfRecognitionCatalog(db);var snapshots=await catalog.FindTenantCandidatesAsync(tenantId,ct);Guid?exact=null;if(probe.Barcode!=null){exact=await catalog.FindTenantProductByBarcodeAsync(tenantId,probe.Barcode,ct);}
 // The supplier probe is turned into a ProductProbe, and fields that the supplier probe does not
 // carry are passed as null.
 ProductProbe p=new(probe.Description,probe.Amount,probe.Unit,null,null,probe.Drs,null,probe.VatClassId,probe.PackageMultiplier,null);
 // Products for every snapshot are loaded in a single query and keyed by id, so the per-candidate
 // comparison below can look them up without running further queries.
 var products=await db.Products.AsNoTracking().Where(x=>snapshots.Select(y=>y.ProductId).Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
 // An exact barcode match forces a score of 1 and adds evidence for it. Other candidates stay only
 // with a score of at least 0.5. For example, a snapshot scored 0.4 that has the exact barcode is
 // kept with score 1 and sorts first, while one scored 0.49 without it is dropped. Ties are broken
 // by product id, so the order stays stable.
 var candidates=snapshots.Select(x=>{var s=ProductCandidateScorer.Score(p,x);bool e=x.ProductId==exact;var ev=s.Evidence.ToList();if(e)ev.Add(new("EXACT_ACTIVE_BARCODE",EvidenceDisposition.MATCH,true,"Supplier barcode exactly matches an active Tenant Product barcode."));return new SupplierProductCandidate(x.ProductId,e?1:s.Score,e,ev,SupplierEvidenceComparer.Compare(probe,products[x.ProductId]));}).Where(x=>x.ExactBarcodeMatch||x.Score>=.5m).OrderByDescending(x=>x.ExactBarcodeMatch).ThenByDescending(x=>x.Score).ThenBy(x=>x.ProductId).ToArray();
 // Global candidates are searched by barcode only, and the result is empty when there is no
 // barcode.
 var global=probe.Barcode==null?[]:await catalog.FindGlobalCandidatesAsync(probe.Barcode,ct);
 // An unmapped item always returns with the final flag set to true and with no top-level
 // conflicts.
 return new(supplierId,code,null,null,candidates,global,[],true);
}

public async Task<ReceivingMappingResolution> ResolveForReceivingAsync(Guid tenantId, Guid supplierId, SupplierItemProbe probe,CancellationToken ct=default)
{
 Scope(tenantId);string code=SupplierPolicy.ExactItemCode(probe.SupplierItemCode);
 var supplier=await db.Suppliers.AsNoTracking().SingleAsync(x=>x.Id==supplierId,ct);
 var mapping=await db.SupplierProductMappings.AsNoTracking().SingleOrDefaultAsync(x=>x.SupplierId==supplierId&&x.CanonicalItemCode==code&&x.Status==SupplierMappingStatus.ACTIVE,ct);
 // Without an active mapping, the retired mapping with the latest ValidUntil is reported so its
 // product and package data can be shown. If there is none, the state is UNMAPPED.
 if(mapping==null)
 {
  var inactive=await db.SupplierProductMappings.AsNoTracking().Where(x=>x.SupplierId==supplierId&&x.CanonicalItemCode==code&&x.Status==SupplierMappingStatus.RETIRED).OrderByDescending(x=>x.ValidUntil).FirstOrDefaultAsync(ct);
  return new(inactive==null?ReceivingMappingState.UNMAPPED:ReceivingMappingState.RETIRED_MAPPING_FOUND,supplierId,code,inactive?.Id,inactive?.Version,inactive?.ProductId,null,inactive?.PackageMultiplier,inactive?.OrderUnit,[]);
 }
 // The product receiving may use is the product itself when it is ACTIVE, its merge target when it
 // is MERGED, and null otherwise.
 var product=await db.Products.AsNoTracking().SingleAsync(x=>x.Id==mapping.ProductId,ct);Guid?selectable=product.Status==ProductStatus.ACTIVE?product.Id:product.Status==ProductStatus.MERGED?product.MergedIntoProductId:null;
 // States are checked in a fixed precedence: an inactive supplier first, then an unresolvable
 // product, then a missing package multiplier when conversion is required, and only then blocking
 // conflicts. A merged product resolves to its merge target, and any other non-active status
 // yields PRODUCT_INVALID.
 var conflicts=Conflicts(probe,mapping,product);ReceivingMappingState s=supplier.Status!=SupplierStatus.ACTIVE?ReceivingMappingState.SUPPLIER_INACTIVE:selectable==null?ReceivingMappingState.PRODUCT_INVALID:probe.PackageConversionRequired&&mapping.PackageMultiplier==null?ReceivingMappingState.PACKAGE_REVIEW_REQUIRED:!conflicts.Any(x=>x.Severity==SupplierConflictSeverity.CRITICAL)?ReceivingMappingState.MAPPED:ReceivingMappingState.EVIDENCE_CONFLICT;
 // The conflicts are returned in every state, so non-critical conflicts still reach the caller
 // when the state is MAPPED.
 return new(s,supplierId,code,mapping.Id,mapping.Version,mapping.ProductId,selectable,mapping.PackageMultiplier,mapping.OrderUnit,conflicts);
}

public async Task<SupplierMappingReview> OpenReviewAsync(OpenSupplierMappingReviewCommand c,CancellationToken ct=default)
{
 // The analysis runs before the replay check, and the fingerprint hashes the whole probe, so any
 // change to the evidence produces a different fingerprint.
 Scope(c.TenantId);var analysis=await AnalyzeAsync(c.TenantId,c.SupplierId,c.Probe,ct);string fingerprint=EfSupplierService.Hash(c.Probe);
 var replay=await db.SupplierMappingReviews.AsNoTracking().SingleOrDefaultAsync(x=>x.OpenOperationId==c.OperationId,ct);
 if(replay!=null)
 {
  // Replay must be idempotent only for the exact same operation context;
  // a retry with a different Supplier/evidence blob must not succeed silently.
  if(replay.SupplierId!=c.SupplierId||replay.EvidenceFingerprint!=fingerprint)throw new UnauthorizedAccessException("Review operation context mismatch.");
  return replay;
 }
 // An OPEN review with the same supplier, canonical code and fingerprint is returned as it is,
 // even when the operation id differs, so repeated evidence does not open duplicate reviews.
 var existing=await db.SupplierMappingReviews.AsNoTracking().SingleOrDefaultAsync(x=>x.SupplierId==c.SupplierId&&x.CanonicalItemCode==analysis.SupplierItemCode&&x.EvidenceFingerprint==fingerprint&&x.State==SupplierReviewState.OPEN,ct);
 if(existing!=null)return existing;
 // The supplier is loaded with tracking because the review is built from the entity. Candidate ids
 // and both top-level and per-candidate conflicts are stored as JSON.
 var supplier=await db.Suppliers.SingleAsync(x=>x.Id==c.SupplierId,ct);var review=new SupplierMappingReview(supplier,analysis.SupplierItemCode,analysis.SupplierItemCode,fingerprint,JsonSerializer.Serialize(c.Probe),JsonSerializer.Serialize(analysis.TenantCandidates.Select(x=>x.ProductId)),JsonSerializer.Serialize(analysis.Conflicts.Concat(analysis.TenantCandidates.SelectMany(x=>x.Conflicts))),c.OperationId,clock.UtcNow);db.Add(review);await db.SaveChangesAsync(ct);return review;
}

public async Task<SupplierMappingReview> DecideReviewAsync(DecideSupplierMappingReviewCommand c, CancellationToken ct = default)
{
Scope(c.TenantId);SupplierPolicy.RequireManager(c.Actor);
// The hash covers every decision input, including actor and reason. Because the stored evidence
// embeds that hash, the replay comparison below detects any changed field.
string hash=EfSupplierService.Hash(new{c.ReviewId,c.Decision,c.ProductId,c.MappingEvidence,c.Actor,c.Reason,c.EvidenceAndConflicts});string storedEvidence=JsonSerializer.Serialize(new{EvidenceHash=hash,c.EvidenceAndConflicts});
// Completed replay is also a read mutex.  Without this predicate, a concurrent
// retry can observe the earlier non-serializable snapshot and persist a second
// Supplier→Product evidence chain after a different operation wins.
var replay=await db.SupplierMappingReviews.AsNoTracking().SingleOrDefaultAsync(x=>x.DecisionOperationId==c.OperationId,ct);if(replay!=null){if(replay.Id!=c.ReviewId||replay.State!=Map(c.Decision)||replay.MappedProductId!=c.ProductId||replay.DecisionEvidence!=storedEvidence)throw new UnauthorizedAccessException("Review decision replay context mismatch.");return replay;}
// The Review, its Supplier, and its Product evidence form one decision contract
// with the audit group.  RR11 must therefore expose no dependency on query order:
// a rejected first statement or a later aggregate failure has to roll back every
// state change and every audit that could otherwise be observed as division.
await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// Supplier validity is part of a mapping decision.  A fail-closed decision
// deliberately requires neither Product evidence nor a Supplier lock.
var review=await db.SupplierMappingReviews.FromSqlInterpolated($"SELECT * FROM jallavan.supplier_mapping_reviews WHERE id={c.ReviewId} FOR UPDATE").SingleAsync(ct);if(review.Version!=c.ExpectedVersion)throw new DbUpdateConcurrencyException("Stale Supplier Review version.");Guid?mapping=null;
// Only a mapping decision reaches this block. It locks the supplier row and requires an ACTIVE
// supplier, an ACTIVE product and no ACTIVE mapping for the code. It then adds the mapping and an
// audit mutation that moves REVIEW_OPEN to MAPPING_ACTIVE. For other decisions the mapping id
// stays null.
if(c.Decision==SupplierReviewDecision.MAP_TO_EXISTING_PRODUCT) { if(c.ProductId==null||c.MappingEvidence==null)throw new ArgumentException("Mapping decision requires Product and evidence.");var supplier=await db.Suppliers.FromSqlInterpolated($"SELECT * FROM jallavan.suppliers WHERE id={review.SupplierId} FOR UPDATE").SingleAsync(ct);if(supplier.Status!=SupplierStatus.ACTIVE)throw new InvalidOperationException("SUPPLIER_INACTIVE");var product=await db.Products.SingleAsync(x=>x.Id==c.ProductId,ct);if(product.Status!=ProductStatus.ACTIVE)throw new InvalidOperationException("PRODUCT_INVALID");if(await db.SupplierProductMappings.AnyAsync(x=>x.SupplierId==supplier.Id&&x.CanonicalItemCode==review.CanonicalItemCode&&x.Status==SupplierMappingStatus.ACTIVE,ct))throw new InvalidOperationException("ACTIVE_SUPPLIER_ITEM_COLLISION");var p=c.MappingEvidence;var m=new SupplierProductMapping(supplier,product,review.SupplierItemCode,review.CanonicalItemCode,p.Description,p.Barcode,p.Amount,p.Unit,p.Drs,p.VatClassId,p.OrderUnit,p.PackageMultiplier,p.Provenance,p.SourceReference,c.OperationId,c.Actor.Reference,clock.UtcNow,null,SupplierMappingStatus.ACTIVE);mapping=m.Id;db.Add(m);db.Add(new SupplierMappingMutation(c.TenantId,supplier.Id,m.Id,c.OperationId,SupplierMappingMutationAction.CREATED,c.Actor.Reference,c.Actor.Role,c.Reason,hash,null,product.Id,c.EvidenceAndConflicts,"REVIEW_OPEN","MAPPING_ACTIVE",clock.UtcNow)); }
// The failure hook runs after the changes are saved but before commit, so a failure injected there
// rolls back the review, the mapping and the audit together.
review.Decide(Map(c.Decision),c.Actor.Reference,c.Reason,storedEvidence,c.OperationId,clock.UtcNow,c.ProductId,mapping);await db.SaveChangesAsync(ct);await Hit(SupplierFailurePoint.AFTER_REVIEW_DECISION,ct);
// Commit is the boundary for caller knowledge.  A database-gateway loss here
// must leave neither the side effect nor anything that MAPPED recovery can orient.
await tx.CommitAsync(ct);return review;
}
/// <summary>
/// Any decision value without a matching state throws, so an unmapped enum value is never stored.
/// </summary>
private static SupplierReviewState Map(SupplierReviewDecision d)=>d switch{SupplierReviewDecision.MAP_TO_EXISTING_PRODUCT=>SupplierReviewState.MAP_TO_EXISTING_PRODUCT,SupplierReviewDecision.DISMISS=>SupplierReviewState.DISMISSED,SupplierReviewDecision.KEEP_UNMAPPED=>SupplierReviewState.KEEP_UNMAPPED,SupplierReviewDecision.PRODUCT_REVIEW_REQUIRED=>SupplierReviewState.PRODUCT_REVIEW_REQUIRED,_=>throw new ArgumentOutOfRangeException()};
/// <summary>
/// Probe fields that are missing fall back to the mapping's stored evidence before the probe is
/// compared with the product. A changed barcode or order unit is flagged only when both sides have
/// a value, and order units are compared without regard to case. A probe multiplier of 12 against a
/// stored null counts as changed.
/// </summary>
private static IReadOnlyList<SupplierCandidateConflict> Conflicts(SupplierItemProbe p,SupplierProductMapping m,TenantProduct product){var merged=p with{Amount=p.Amount??m.AmountEvidence,Unit=p.Unit??m.UnitEvidence,Drs=p.Drs??m.DrsEvidence,VatClassId=p.VatClassId??m.VatClassEvidence};var list=SupplierEvidenceComparer.Compare(merged,product).ToList();if(p.Barcode!=null&&m.SupplierBarcode!=null&&p.Barcode!=m.SupplierBarcode)list.Add(new("SUPPLIER_BARCODE_CHANGED",SupplierConflictSeverity.CRITICAL,"Supplier barcode evidence changed."));if(p.PackageMultiplier!=null&&m.PackageMultiplier!=p.PackageMultiplier)list.Add(new("PACKAGE_MULTIPLIER_CHANGED",SupplierConflictSeverity.CRITICAL,"Supplier package multiplier evidence changed."));if(p.OrderUnit!=null&&m.OrderUnit!=null&&!string.Equals(p.OrderUnit,m.OrderUnit,StringComparison.OrdinalIgnoreCase))list.Add(new("ORDER_UNIT_CHANGED",SupplierConflictSeverity.CRITICAL,"Supplier order unit evidence changed."));return list;}
/// <summary>
/// An empty tenant id is rejected even when the context's tenant id is also empty.
/// </summary>
private void Scope(Guid t){if(t==Guid.Empty||db.TenantId!=t)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
/// <summary>
/// When no injector is configured, the call returns an already completed task.
/// </summary>
private Task Hit(SupplierFailurePoint p,CancellationToken ct)=>failures?.HitAsync(p,ct)??Task.CompletedTask;
}
