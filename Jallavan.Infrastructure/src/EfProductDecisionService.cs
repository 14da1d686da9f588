/*
 * Records manager decisions about tenant products and writes a ProductDecisionAudit row for each
 * decision: linking and unlinking barcodes, merging two products, splitting a merge, and opening
 * or deciding duplicate reviews. Link, Unlink, Merge and Split follow one sequence: a manager
 * check, a tenant scope check against the context's TenantId, a serializable transaction, version
 * checks against the caller's expected versions, entity changes, SaveChanges, then commit.
 * Disposing the transaction in finally rolls back any transaction that was not committed. Merge
 * moves the source's barcodes to the survivor as copies tagged with the merge operation id, and
 * Split finds those copies by that id to move them back.
 */
using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfProductDecisionService
{
 /// <summary>
 /// Every method works through this one context, and EnsureScope compares against its TenantId, so
 /// all calls on an instance share its change tracker.
 /// </summary>
 private FoundationDbContext db; public EfProductDecisionService(FoundationDbContext db){this.db=db;}
 /// <summary>
 /// The collision check matches any active barcode with the same value, whatever product owns it,
 /// so linking a value already active on this same product also throws. Serializable isolation
 /// keeps the check and the insert in one consistent view. The audit records the state change from
 /// ABSENT to ACTIVE:&lt;productId&gt;.
 /// </summary>
 public async Task<ProductBarcode> LinkAsync(LinkBarcodeCommand command, CancellationToken cancellationToken=default){ProductDecisionPolicy.RequireManager(command.Actor);EnsureScope(command.TenantId);var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);try{var tenant=await db.Tenants.SingleAsync(x=>x.Id==command.TenantId,cancellationToken);var product=await db.Products.SingleAsync(x=>x.Id==command.ProductId,cancellationToken);CheckVersion(product.Version,command.ExpectedProductVersion);if(await db.Barcodes.AnyAsync(x=>x.Status==RecordStatus.ACTIVE&&x.Value==command.Barcode,cancellationToken))throw new InvalidOperationException("Active tenant barcode collision.");product.RegisterRecognitionDecision();var barcode=new ProductBarcode(tenant,product,command.Barcode,command.Type,command.Multiplier,"MANAGER_LINK",command.OperationId);db.AddRange(barcode,Audit(tenant,command.OperationId,command.Actor,DecisionAction.LINK,null,product.Id,command.Barcode,command.Reason,command.EvidenceAndConflicts,"ABSENT","ACTIVE:"+product.Id));await db.SaveChangesAsync(cancellationToken);await tx.CommitAsync(cancellationToken);return barcode;}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// SingleAsync throws for a retired or unknown barcode id. The version checked belongs to the
 /// product that owns the barcode. Barcodes with MERGE provenance are refused so that they stay
 /// active for Split, which finds them by the merge's operation id.
 /// </summary>
 public async Task UnlinkAsync(UnlinkBarcodeCommand command, CancellationToken cancellationToken=default){ProductDecisionPolicy.RequireManager(command.Actor);EnsureScope(command.TenantId);var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);try{var tenant=await db.Tenants.SingleAsync(x=>x.Id==command.TenantId,cancellationToken);var barcode=await db.Barcodes.SingleAsync(x=>x.Id==command.BarcodeId&&x.Status==RecordStatus.ACTIVE,cancellationToken);if(barcode.Provenance=="MERGE")throw new InvalidOperationException("Use Split to compensate a merge-created barcode relationship.");var product=await db.Products.SingleAsync(x=>x.Id==barcode.ProductId,cancellationToken);CheckVersion(product.Version,command.ExpectedProductVersion);barcode.Retire();product.RegisterRecognitionDecision();db.Add(Audit(tenant,command.OperationId,command.Actor,DecisionAction.UNLINK,product.Id,null,barcode.Value,command.Reason,"[]","ACTIVE:"+product.Id,"INACTIVE"));await db.SaveChangesAsync(cancellationToken);await tx.CommitAsync(cancellationToken);}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// Both versions are checked before status. Both products must be ACTIVE, so a source that has
 /// already been merged cannot be merged again.
 /// </summary>
 public async Task<ProductMergeRelation> MergeAsync(MergeProductsCommand command, CancellationToken cancellationToken=default){ProductDecisionPolicy.RequireManager(command.Actor);EnsureScope(command.TenantId);var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);try{var tenant=await db.Tenants.SingleAsync(x=>x.Id==command.TenantId,cancellationToken);var source=await db.Products.SingleAsync(x=>x.Id==command.SourceProductId,cancellationToken);var survivor=await db.Products.SingleAsync(x=>x.Id==command.SurvivorProductId,cancellationToken);CheckVersion(source.Version,command.ExpectedSourceVersion);CheckVersion(survivor.Version,command.ExpectedSurvivorVersion);if(source.Status!=ProductStatus.ACTIVE||survivor.Status!=ProductStatus.ACTIVE)throw new InvalidOperationException("Both products must be active.");
 var allAssignments=await db.ProductCategoryAssignments.Where(x=>(x.ProductId==source.Id||x.ProductId==survivor.Id)&&x.Status==RecordStatus.ACTIVE).ToListAsync(cancellationToken);var allImages=await db.ProductImages.Where(x=>(x.ProductId==source.Id||x.ProductId==survivor.Id)&&x.Status==RecordStatus.ACTIVE).ToListAsync(cancellationToken);var barcodes=await db.Barcodes.Where(x=>(x.ProductId==source.Id||x.ProductId==survivor.Id)&&x.Status==RecordStatus.ACTIVE&&x.Type==BarcodeType.PACKAGE).ToListAsync(cancellationToken);
 // The combined lists are split per product into category ids, image ids and package multipliers.
 // The "before" JSON is built before any change is applied: its "before" key holds the source
 // snapshot and its "after" key the survivor's, both taken before the merge.
 var comparison=MergeConflictAnalyzer.Compare(source,survivor,allAssignments.Where(x=>x.ProductId==source.Id).Select(x=>x.CategoryId).ToArray(),allAssignments.Where(x=>x.ProductId==survivor.Id).Select(x=>x.CategoryId).ToArray(),allImages.Where(x=>x.ProductId==source.Id).Select(x=>x.Id).ToArray(),allImages.Where(x=>x.ProductId==survivor.Id).Select(x=>x.Id).ToArray(),barcodes.Where(x=>x.ProductId==source.Id).Select(x=>x.Multiplier).ToArray(),barcodes.Where(x=>x.ProductId==survivor.Id).Select(x=>x.Multiplier).ToArray());var before=JsonSerializer.Serialize(new{source=source.Id,survivor=survivor.Id,before=Snapshot(source),after=Snapshot(survivor),comparison});
 // Order: the survivor's values are overwritten from the resolution, then categories and images
 // are replaced, then the source is marked merged and the relation is added. Source barcodes are
 // retired and saved before same-value copies are inserted for the survivor, so the old rows are
 // already inactive in the database when the new ones arrive. Each copy carries MERGE provenance,
 // this operation id and the original barcode id. Both saves commit together.
 survivor.ApplyResolvedValues(command.Resolution.Name,command.Resolution.Amount,command.Resolution.Unit,command.Resolution.BaseSellingPriceBrutto,command.Resolution.CurrentPurchaseCostBrutto,command.Resolution.TargetGrossMargin,command.Resolution.TaxClassId,command.Resolution.DrsState,command.Resolution.DrsConfigurationId,command.Resolution.AgeRestricted,command.Resolution.GlobalProductId,command.Resolution.Brand,command.Resolution.Manufacturer);await ApplyCategoryAndImageSelections(tenant,source,survivor,command.Resolution,cancellationToken);source.MarkMergedInto(survivor);var relation=new ProductMergeRelation(tenant,source,survivor,command.OperationId,DateTimeOffset.UtcNow);db.Add(relation);var sourceBarcodes=await db.Barcodes.Where(x=>x.ProductId==source.Id&&x.Status==RecordStatus.ACTIVE).ToListAsync(cancellationToken);foreach(var b in sourceBarcodes)b.Retire();await db.SaveChangesAsync(cancellationToken);foreach(var b in sourceBarcodes)db.Add(new ProductBarcode(tenant,survivor,b.Value,b.Type,b.Multiplier,"MERGE",command.OperationId,b.Id));db.Add(Audit(tenant,command.OperationId,command.Actor,DecisionAction.MERGE,source.Id,survivor.Id,null,command.Reason,JsonSerializer.Serialize(new{command.EvidenceAndConflicts,candidates=comparison}),before,JsonSerializer.Serialize(new{survivor=survivor.Id,command.Resolution})));await db.SaveChangesAsync(cancellationToken);await tx.CommitAsync(cancellationToken);return relation;}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// Merge-created copies are found as active survivor barcodes that carry the relation's
 /// StartOperationId, so a copy retired since the merge is skipped. The same retire, save, then
 /// reinsert order applies, with SPLIT copies placed back on the source. The survivor's field
 /// values, categories and images are not changed here.
 /// </summary>
 public async Task SplitAsync(SplitMergeCommand command, CancellationToken cancellationToken=default){ProductDecisionPolicy.RequireManager(command.Actor);EnsureScope(command.TenantId);var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);try{var tenant=await db.Tenants.SingleAsync(x=>x.Id==command.TenantId,cancellationToken);var relation=await db.ProductMergeRelations.SingleAsync(x=>x.Id==command.MergeRelationId&&x.Status==RecordStatus.ACTIVE,cancellationToken);var source=await db.Products.SingleAsync(x=>x.Id==relation.SourceProductId,cancellationToken);var survivor=await db.Products.SingleAsync(x=>x.Id==relation.SurvivorProductId,cancellationToken);CheckVersion(source.Version,command.ExpectedSourceVersion);CheckVersion(survivor.Version,command.ExpectedSurvivorVersion);var merged=await db.Barcodes.Where(x=>x.OperationId==relation.StartOperationId&&x.ProductId==survivor.Id&&x.Status==RecordStatus.ACTIVE).ToListAsync(cancellationToken);foreach(var b in merged)b.Retire();source.CompensateMerge();relation.End(command.OperationId,DateTimeOffset.UtcNow);await db.SaveChangesAsync(cancellationToken);foreach(var b in merged)db.Add(new ProductBarcode(tenant,source,b.Value,b.Type,b.Multiplier,"SPLIT",command.OperationId,b.Id));db.Add(Audit(tenant,command.OperationId,command.Actor,DecisionAction.SPLIT,source.Id,survivor.Id,null,command.Reason,"[]","MERGED:"+survivor.Id,"ACTIVE:redirect-ended"));await db.SaveChangesAsync(cancellationToken);await tx.CommitAsync(cancellationToken);}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// There is no manager check and no transaction. The pair is ordered by Guid comparison: if
 /// first.Id compares greater, low is second.Id and high is first.Id. As a result, (A,B) and (B,A)
 /// with the same fingerprint return the same existing review unchanged, while a new fingerprint
 /// creates another review. The constructor still receives first and second in the caller's order.
 /// </summary>
 public async Task<PossibleDuplicateReview> OpenReviewAsync(Guid tenantId,TenantProduct first,TenantProduct second,string fingerprint,decimal score,string evidence,string conflicts,long evidenceVersion,CancellationToken cancellationToken=default){EnsureScope(tenantId);var low=first.Id.CompareTo(second.Id)<0?first.Id:second.Id;var high=low==first.Id?second.Id:first.Id;var existing=await db.DuplicateReviews.SingleOrDefaultAsync(x=>x.FirstProductId==low&&x.SecondProductId==high&&x.EvidenceFingerprint==fingerprint,cancellationToken);if(existing!=null)return existing;var tenant=await db.Tenants.SingleAsync(x=>x.Id==tenantId,cancellationToken);var review=new PossibleDuplicateReview(tenant,first,second,fingerprint,score,evidence,conflicts,evidenceVersion);db.Add(review);await db.SaveChangesAsync(cancellationToken);return review;}
 /// <summary>
 /// The tenant comes from the review itself, and EnsureScope is not called. Any outcome other than
 /// the four mapped states throws while the audit arguments are evaluated. That happens after
 /// review.Decide has changed the tracked entity but before SaveChanges, so the changed review
 /// stays tracked in the shared context. Deciding only records the outcome: no products are linked
 /// or merged here.
 /// </summary>
 public async Task DecideReviewAsync(Guid reviewId,long expectedVersion,ReviewState outcome,RecognitionActor actor,string reason,Guid operationId,CancellationToken cancellationToken=default){ProductDecisionPolicy.RequireManager(actor);var review=await db.DuplicateReviews.SingleAsync(x=>x.Id==reviewId,cancellationToken);CheckVersion(review.Version,expectedVersion);var tenant=await db.Tenants.SingleAsync(x=>x.Id==review.TenantId,cancellationToken);review.Decide(outcome,actor.Reference,DateTimeOffset.UtcNow);db.Add(Audit(tenant,operationId,actor,outcome==ReviewState.KEEP_SEPARATE?DecisionAction.KEEP_SEPARATE:outcome==ReviewState.DISMISSED?DecisionAction.DISMISS:outcome==ReviewState.LINKED?DecisionAction.LINK:outcome==ReviewState.MERGED?DecisionAction.MERGE:throw new ArgumentException("Invalid outcome."),review.FirstProductId,review.SecondProductId,null,reason,JsonSerializer.Serialize(new{review.Evidence,review.Conflicts,review.EvidenceFingerprint,review.EvidenceVersion}),"OPEN",outcome.ToString()));await db.SaveChangesAsync(cancellationToken);}
 /// <summary>
 /// This is called only from MergeAsync, inside its transaction. It only stages changes, and
 /// MergeAsync saves them.
 /// </summary>
 private async Task ApplyCategoryAndImageSelections(Tenant tenant,TenantProduct source,TenantProduct survivor,MergeResolvedValues resolution,CancellationToken ct)
 {
 // The reload reflects the current database rows inside the open transaction.
 var allAssignments=await db.ProductCategoryAssignments.Where(x=>(x.ProductId==source.Id||x.ProductId==survivor.Id)&&x.Status==RecordStatus.ACTIVE).ToListAsync(ct);
 // When a primary category is given, it must also be among the selected ids.
 if(resolution.PrimaryCategoryId.HasValue&&!resolution.CategoryIds.Contains(resolution.PrimaryCategoryId.Value))throw new ArgumentException("Primary category must be selected.");
 // Only the survivor's assignments are retired; the source's active assignments remain.
 foreach(var assignment in allAssignments.Where(x=>x.ProductId==survivor.Id))assignment.Retire();
 // Example: CategoryIds [A,B,A] with primary B gives two new assignments, with only B marked
 // primary. SingleAsync throws for an unknown category id.
 foreach(var categoryId in resolution.CategoryIds.Distinct()){var category=await db.Categories.SingleAsync(x=>x.Id==categoryId,ct);db.Add(new ProductCategoryAssignment(tenant,survivor,category,resolution.PrimaryCategoryId.HasValue&&categoryId==resolution.PrimaryCategoryId.Value));}
 var allImages=await db.ProductImages.Where(x=>(x.ProductId==source.Id||x.ProductId==survivor.Id)&&x.Status==RecordStatus.ACTIVE).ToListAsync(ct);
 // When a primary image is given, it must also be among the selected image ids.
 if(resolution.PrimaryImageId.HasValue&&!resolution.ImageIds.Contains(resolution.PrimaryImageId.Value))throw new ArgumentException("Primary image must be selected.");
 // Only the survivor's images are retired; the source's image rows stay active.
 foreach(var image in allImages.Where(x=>x.ProductId==survivor.Id))image.Retire();
 // Each selected id must be an active image of either product, or Single throws. The survivor
 // receives a new row copying the chosen image's asset reference, hash, type, size and
 // publication.
 foreach(var id in resolution.ImageIds.Distinct()){var image=allImages.Single(x=>x.Id==id);db.Add(new ProductImage(tenant,survivor,image.AssetReference,image.Sha256,image.MimeType,image.ByteLength,resolution.PrimaryImageId.HasValue&&id==resolution.PrimaryImageId.Value,image.Publication));}
 }
 /// <summary>
 /// This is the shape serialized into the merge audit. It includes Version, so the stored snapshot
 /// shows which version was merged.
 /// </summary>
 private static object Snapshot(TenantProduct p)=>new{p.Name,p.Amount,p.Unit,p.Brand,p.Manufacturer,p.BaseSellingPriceBrutto,p.CurrentPurchaseCostBrutto,p.TargetGrossMargin,p.TaxClassId,p.DrsState,p.AgeRestricted,p.GlobalProductId,p.Version};
 /// <summary>
 /// The actor is stored by its Reference, and the timestamp is taken at construction.
 /// </summary>
 private static ProductDecisionAudit Audit(Tenant t,Guid op,RecognitionActor actor,DecisionAction action,Guid? source,Guid? target,string? barcode,string reason,string evidence,string before,string after)=>new(t,op,actor.Reference,action,source,target,barcode,reason,evidence,before,after,DateTimeOffset.UtcNow);
 /// <summary>
 /// Guid.Empty is rejected even when the context's TenantId is also empty.
 /// </summary>
 private void EnsureScope(Guid tenantId){if(db.TenantId!=tenantId||tenantId==Guid.Empty)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
 /// <summary>
 /// This is an optimistic check: expected 4 against actual 5 throws, and the surrounding finally
 /// then rolls back the transaction.
 /// </summary>
 private static void CheckVersion(long actual,long expected){if(actual!=expected)throw new DbUpdateConcurrencyException("Stale command version.");}
}
