/*
 * Keeps receiving drafts for a tenant's store. It creates a draft, sets its header, adds and
 * updates lines and lots, resolves merchandise lines to products, checks that the draft is ready,
 * and cancels it. Each public method first checks the command's tenant against the context's
 * tenant and requires a staff role. It then hashes the command into a fingerprint and looks for an
 * earlier mutation with the same OperationId. If one exists, its stored result is replayed, or the
 * call is rejected when the fingerprint differs. Otherwise the draft row is locked, versions are
 * compared, the entity is changed, and an audit mutation is saved together with the change.
 */
using System; using System.Collections.Generic; using System.Data; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using System.Globalization; using System.IO.Compression; using System.Net.Http; using System.Net.Http.Json; using System.Text.RegularExpressions; using System.Xml.Linq; using Microsoft.EntityFrameworkCore; using Microsoft.EntityFrameworkCore.Infrastructure; using Microsoft.EntityFrameworkCore.Storage; using Jallavan.Application; using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfReceivingDraftService
{
 private FoundationDbContext db;private IClock clock;
 public EfReceivingDraftService(FoundationDbContext db,IClock clock){this.db=db;this.clock=clock;}
 /// <summary>
 /// The fingerprint covers only store, source type, asset, actor and role. On replay, the draft is
 /// found through the DraftId of the earlier mutation. A given asset must exist and either have no
 /// store or belong to this store. The draft and its CREATED audit row are added together, so one
 /// SaveChanges writes both.
 /// </summary>
 public async Task<ReceivingDraft> CreateAsync(CreateReceivingDraftCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(new{c.StoreId,c.SourceType,c.PrimaryAssetId,c.Actor,c.ActorRole});var prior=await db.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.ReceivingDrafts.SingleAsync(x=>x.Id==prior.DraftId,ct);}var store=await db.Stores.SingleAsync(x=>x.Id==c.StoreId,ct);if(c.PrimaryAssetId.HasValue && !await db.DocumentAssets.AnyAsync(x=>x.Id==c.PrimaryAssetId && (x.StoreId==null || x.StoreId==store.Id),ct))throw new UnauthorizedAccessException("Asset is outside Tenant/Store scope.");var d=new ReceivingDraft(c.TenantId,store.Id,c.SourceType,c.OperationId,c.Actor,clock.UtcNow,c.PrimaryAssetId);db.AddRange(d,Audit(d,c.OperationId,DraftMutationAction.CREATED,c.Actor,c.ActorRole,fp,c.SourceType.ToString()));await db.SaveChangesAsync(ct);return d;}
 /// <summary>
 /// This is the one method that opens an explicit ReadCommitted transaction, so the row lock from
 /// Lock is held until commit. The supplier change is detected before SetHeader overwrites it. For
 /// example, changing supplier A to B on a draft with two mapped merchandise lines calls
 /// InvalidateResolution on both, and the audit evidence says so. Setting A again, or null again,
 /// leaves the lines alone.
 /// </summary>
 public async Task<ReceivingDraft> SetHeaderAsync(SetReceivingHeaderCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(c);var prior=await Replay(c.OperationId,fp,ct);if(prior!=null)return prior;await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);var d=await Lock(c.DraftId,ct);Version(d.Version,c.ExpectedVersion);if(c.SupplierId.HasValue && !await db.Suppliers.AnyAsync(x=>x.Id==c.SupplierId,ct))throw new UnauthorizedAccessException("Supplier is outside Tenant scope.");var changed=d.SupplierId!=c.SupplierId;d.SetHeader(c.SupplierId,c.SourceSupplierText,c.DocumentType,c.RawReference,c.AcceptedReference,c.DocumentDate,c.ReceivingDate,c.Currency);if(changed){var existing=await db.ReceivingDraftLines.Where(x=>x.DraftId==d.Id && x.AcceptedClassification==ReceivingLineClassification.MERCHANDISE && x.MappingId!=null).ToListAsync(ct);foreach(var l in existing)l.InvalidateResolution("Supplier changed; mapping resolution must be reviewed again.");}db.Add(Audit(d,c.OperationId,DraftMutationAction.HEADER_UPDATED,c.Actor,c.ActorRole,fp,changed?"Header accepted; supplier change invalidated line mapping resolutions":"Header accepted"));await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return d;}
 /// <summary>
 /// On replay, the line is found by draft and SourceLineKey rather than from the audit evidence.
 /// SourceLineKey must be unique within a draft. A second line with the same key throws
 /// DUPLICATE_SOURCE_LINE before anything is added.
 /// </summary>
 public async Task<ReceivingDraftLine> AddLineAsync(AddReceivingLineCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(c);var prior=await db.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.ReceivingDraftLines.SingleAsync(x=>x.DraftId==c.DraftId && x.SourceLineKey==c.Line.SourceLineKey,ct);}var d=await Lock(c.DraftId,ct);d.EnsureEditable();if(d.Status==ReceivingDraftStatus.REVIEW_REQUIRED)d.RequireReview();if(await db.ReceivingDraftLines.AnyAsync(x=>x.DraftId==d.Id && x.SourceLineKey==c.Line.SourceLineKey,ct))throw new InvalidOperationException("DUPLICATE_SOURCE_LINE");var line=Build(d,c.Line);db.AddRange(line,Audit(d,c.OperationId,DraftMutationAction.LINE_ADDED,c.Actor,c.ActorRole,fp,$"Line={line.Id}"));await db.SaveChangesAsync(ct);return line;}
 /// <summary>
 /// The line's own version is checked, not the draft's. Classification is applied before the
 /// accepted values. InvalidateResolution runs on every update, even when the values are unchanged,
 /// so the line has to go through ResolveLineAsync again.
 /// </summary>
 public async Task<ReceivingDraftLine> UpdateLineAsync(UpdateReceivingLineCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(c);var prior=await db.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.ReceivingDraftLines.SingleAsync(x=>x.Id==c.LineId,ct);}var d=await Lock(c.DraftId,ct);d.EnsureEditable();if(d.Status==ReceivingDraftStatus.REVIEW_REQUIRED)d.RequireReview();var line=await db.ReceivingDraftLines.SingleAsync(x=>x.Id==c.LineId && x.DraftId==d.Id,ct);Version(line.Version,c.ExpectedVersion);line.Classify(c.Line.Classification);Accept(line,c.Line);line.InvalidateResolution("Draft line accepted evidence changed.");db.Add(Audit(d,c.OperationId,DraftMutationAction.LINE_UPDATED,c.Actor,c.ActorRole,fp,$"Line={line.Id}"));await db.SaveChangesAsync(ct);return line;}
 /// <summary>
 /// The audit evidence is the new lot's id as text. Replay parses it back with Guid.Parse to return
 /// the same lot. Lots attach only to lines whose accepted classification is merchandise. Their
 /// quantities are checked against the line later, in MarkReadyAsync.
 /// </summary>
 public async Task<ReceivingDraftLot> AddLotAsync(AddDraftLotCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(c);var prior=await db.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.ReceivingDraftLots.SingleAsync(x=>x.Id==Guid.Parse(prior.Evidence),ct);}var d=await Lock(c.DraftId,ct);d.EnsureEditable();if(d.Status==ReceivingDraftStatus.REVIEW_REQUIRED)d.RequireReview();var line=await db.ReceivingDraftLines.SingleAsync(x=>x.Id==c.LineId && x.DraftId==d.Id,ct);if(line.AcceptedClassification!=ReceivingLineClassification.MERCHANDISE)throw new InvalidOperationException("Lots require merchandise line.");var lot=new ReceivingDraftLot(line,c.Quantity,c.SupplierLotNumber,c.ExpiryDate,c.Provenance,c.Actor);db.AddRange(lot,Audit(d,c.OperationId,DraftMutationAction.LOT_ADDED,c.Actor,c.ActorRole,fp,lot.Id.ToString()));await db.SaveChangesAsync(ct);return lot;}
 public async Task<ReceivingDraftLine> ResolveLineAsync(ResolveReceivingLineCommand c,CancellationToken ct=default)
 {
  // Acknowledging a critical conflict needs the manager role, and this is checked before any
  // database read. A draft without a supplier cannot resolve lines, because the mapping lookup is
  // keyed by supplier.
  Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);if(c.AcknowledgeCriticalConflict)ReceivingAuthorization.RequireManager(c.ActorRole);var fp=Hash(c);var prior=await db.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.ReceivingDraftLines.SingleAsync(x=>x.Id==c.LineId,ct);}var d=await Lock(c.DraftId,ct);d.EnsureEditable();if(d.SupplierId==null)throw new InvalidOperationException("SUPPLIER_UNRESOLVED");var line=await db.ReceivingDraftLines.SingleAsync(x=>x.Id==c.LineId && x.DraftId==d.Id,ct);Version(line.Version,c.ExpectedVersion);
 if(line.AcceptedClassification!=ReceivingLineClassification.MERCHANDISE)throw new InvalidOperationException("Only merchandise resolves to Product.");
 var itemCode=line.SupplierItemCode??throw new InvalidOperationException("ITEM_CODE_REQUIRED");
 // The final flag is true when a supplier quantity is present but the document merchandise
 // quantity is missing.
 var probe=new SupplierItemProbe(itemCode,line.SupplierDescription,line.Barcode,null,null,line.DrsEvidence,null,line.SupplierUnit,line.PackageMultiplier,line.SupplierQuantity!=null && line.DocumentMerchandiseQuantity==null);
 // A mapping analysis service is built for each call on the same context and clock. It returns the
 // state, mapping, historical and operational product ids, and conflicts used below.
 var analysis=new EfSupplierMappingAnalysisService(db,clock,null);var res=await analysis.ResolveForReceivingAsync(c.TenantId,d.SupplierId.Value,probe,ct);
 // Only MAPPED and REVIEW_REQUIRED go on. Any other state is thrown with its own name as the
 // message.
 if(res.State is not ReceivingMappingState.MAPPED and not ReceivingMappingState.REVIEW_REQUIRED)throw new InvalidOperationException(res.State.ToString());
 // A REVIEW_REQUIRED result needs the acknowledgement flag, and that flag already demanded a
 // manager.
 if(res.State==ReceivingMappingState.REVIEW_REQUIRED && !c.AcknowledgeCriticalConflict)throw new InvalidOperationException("CRITICAL_CONFLICT_REQUIRES_MANAGER");
 var productId=res.OperationalProductId??throw new InvalidOperationException("PRODUCT_INVALID");
 // The inventory policy is resolved for this store and product. The indexer below expects the
 // result to contain an entry for productId.
 var effectivePolicy=await new EfInventoryPolicyResolver(db).ResolveAsync(c.TenantId,d.StoreId,new[]{productId},ct);
 // The conflicts are stored as JSON. Any path that reaches this line is either MAPPED or
 // acknowledged, so the last argument is true here.
 line.Resolve(res.MappingId!.Value,res.MappingVersion!.Value,res.HistoricalProductId!.Value,productId,effectivePolicy[productId].Mode,effectivePolicy[productId].PolicyId,effectivePolicy[productId].PolicyVersion,JsonSerializer.Serialize(res.Conflicts),c.AcknowledgeCriticalConflict||res.State==ReceivingMappingState.MAPPED);
 db.Add(Audit(d,c.OperationId,DraftMutationAction.LINE_UPDATED,c.Actor,c.ActorRole,fp,$"Resolved {line.Id} to {productId}"));await db.SaveChangesAsync(ct);return line;}
 /// <summary>
 /// Each line gets the commercial checks. Merchandise lines also need a product, a mapping, a
 /// resolved review state and non-negative quantities. A document quantity of 12 against a physical
 /// 10 needs a reason and a manager. So does a sellable 8 of 10. Supplier quantity 2 times
 /// multiplier 6 must equal a document quantity of 12. Lots of 4 and 6 must add up to a physical
 /// 10, and a line with no lots skips that check. A lot expiring on or before the receiving date
 /// forbids any sellable quantity. The first failing line throws, and nothing is saved.
 /// </summary>
 public async Task<ReceivingDraft> MarkReadyAsync(MarkReceivingReadyCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(c);var prior=await Replay(c.OperationId,fp,ct);if(prior!=null)return prior;var d=await Lock(c.DraftId,ct);Version(d.Version,c.ExpectedVersion);if(d.SupplierId==null)throw new InvalidOperationException("SUPPLIER_UNRESOLVED");if((await db.Suppliers.SingleAsync(x=>x.Id==d.SupplierId,ct)).Status!=SupplierStatus.ACTIVE)throw new InvalidOperationException("SUPPLIER_INACTIVE");var lines=await db.ReceivingDraftLines.Where(x=>x.DraftId==d.Id).ToListAsync(ct);if(lines.Count==0)throw new InvalidOperationException("EMPTY_RECEIVING");foreach(var line in lines){ValidateCommercialEvidence(line);if(line.AcceptedClassification==ReceivingLineClassification.MERCHANDISE){if(line.ProductId==null || line.MappingId==null || line.ReviewState==ReceivingReviewState.UNRESOLVED || line.AcceptedPhysicalQuantity==null || line.AcceptedSellableQuantity==null || line.AcceptedSellableQuantity<0)throw new InvalidOperationException("MERCHANDISE_LINE_NOT_READY");if(line.DocumentMerchandiseQuantity!=null && line.DocumentMerchandiseQuantity!=line.AcceptedPhysicalQuantity){if(string.IsNullOrWhiteSpace(line.DiscrepancyReason))throw new InvalidOperationException("DISCREPANCY_REASON_REQUIRED");ReceivingAuthorization.RequireManager(c.ActorRole);}if(line.AcceptedSellableQuantity<line.AcceptedPhysicalQuantity){if(string.IsNullOrWhiteSpace(line.DiscrepancyReason))throw new InvalidOperationException("NON_SELLABLE_REASON_REQUIRED");ReceivingAuthorization.RequireManager(c.ActorRole);}if(line.SupplierQuantity!=null&&line.PackageMultiplier!=null&&line.DocumentMerchandiseQuantity!=null&&line.SupplierQuantity.Value*line.PackageMultiplier.Value!=line.DocumentMerchandiseQuantity.Value)throw new InvalidOperationException("QUANTITY_CONVERSION_CONFLICT");var lotsForLine=await db.ReceivingDraftLots.Where(x=>x.DraftLineId==line.Id).ToListAsync(ct);if(lotsForLine.Count>0 && lotsForLine.Sum(x=>x.Quantity)!=line.AcceptedPhysicalQuantity)throw new InvalidOperationException("LOT_QUANTITY_MISMATCH");
 // Receiving-time expiry gate: goods expiring on or before the receiving date
 // must have a sellable quantity of zero.
 if(lotsForLine.Any(x=>x.ExpiryDate is {} e && d.ReceivingDate is {} rd && e<=rd) && line.AcceptedSellableQuantity>0)
  throw new InvalidOperationException("EXPIRED_OR_SAME_DAY_GOODS_CANNOT_BE_SELLABLE");
 }}
 // Ready runs only after every line has passed. The status change and the READY audit row are
 // saved together.
 d.Ready();db.Add(Audit(d,c.OperationId,DraftMutationAction.READY,c.Actor,c.ActorRole,fp,"Draft validated ready"));await db.SaveChangesAsync(ct);return d;}
 /// <summary>
 /// The cancellation reason is kept as the audit evidence. The draft version must still match.
 /// </summary>
 public async Task<ReceivingDraft> CancelAsync(CancelReceivingDraftCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);ReceivingAuthorization.RequireStaff(c.ActorRole);var fp=Hash(c);var prior=await Replay(c.OperationId,fp,ct);if(prior!=null)return prior;var d=await Lock(c.DraftId,ct);Version(d.Version,c.ExpectedVersion);d.Cancel();db.Add(Audit(d,c.OperationId,DraftMutationAction.CANCELLED,c.Actor,c.ActorRole,fp,c.Reason));await db.SaveChangesAsync(ct);return d;}
 /// <summary>
 /// This replay helper is shared by the methods that return a draft. It returns null when the
 /// OperationId has not been used, and it throws when it has been used with a different
 /// fingerprint.
 /// </summary>
 private async Task<ReceivingDraft?>Replay(Guid op,string fp,CancellationToken ct){var prior=await db.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==op,ct);if(prior==null)return null;Match(prior.ContextFingerprint,fp);return await db.ReceivingDrafts.SingleAsync(x=>x.Id==prior.DraftId,ct);}
 /// <summary>
 /// FOR UPDATE locks the draft row so concurrent mutations of one draft queue behind each other.
 /// The interpolated id is sent as a parameter. The lock lasts only as long as the surrounding
 /// transaction.
 /// </summary>
 private async Task<ReceivingDraft>Lock(Guid id,CancellationToken ct)=>await db.ReceivingDrafts.FromSqlInterpolated($"SELECT * FROM jallavan.receiving_drafts WHERE id={id} FOR UPDATE").SingleAsync(ct);
 /// <summary>
 /// A new line is built with the constructor and then filled through Accept, the same path
 /// UpdateLineAsync uses.
 /// </summary>
 private static ReceivingDraftLine Build(ReceivingDraft d,ReceivingLineInput x){var line=new ReceivingDraftLine(d,x.SourceLineKey,x.Provenance,x.RawClassification,x.Classification);Accept(line,x);return line;}
 /// <summary>
 /// This passes the input's raw and accepted fields across in the order the entity's Accept method
 /// takes them.
 /// </summary>
 private static void Accept(ReceivingDraftLine line,ReceivingLineInput x)=>line.Accept(x.SupplierItemCodeRaw,x.SupplierItemCode,x.DescriptionRaw,x.Description,x.BarcodeRaw,x.Barcode,x.SupplierQuantity,x.SupplierUnit,x.PackageMultiplier,x.DocumentMerchandiseQuantity,x.AcceptedPhysicalQuantity,x.AcceptedSellableQuantity,x.NetUnit,x.NetTotal,x.VatRate,x.VatTotal,x.BruttoUnit,x.BruttoTotal,x.SuggestedRetailBrutto,x.Drs,x.DiscrepancyReason);
 private static void ValidateCommercialEvidence(ReceivingDraftLine line)
 {
  // The VAT rate is a fraction: 0.23 passes and 23 fails. A null rate passes, because the pattern
  // does not match null.
  if(line.VatRate is < 0 or > 1)throw new InvalidOperationException("VAT_RATE_INVALID");
  // This runs only when net, VAT and gross totals are all present, and allows a 0.05 rounding gap.
  // Net 100 plus VAT 23 against a gross of 123.04 passes, while 123.10 fails.
  if(line.NetTotal is {} net && line.VatTotal is {} vat && line.BruttoTotal is {} brutto && Math.Abs((net+vat)-brutto)>0.05m)throw new InvalidOperationException("TOTAL_RECONCILIATION_FAILED");
 }
 /// <summary>
 /// Hash serializes the object to JSON, takes its SHA-256 and returns uppercase hex, so the
 /// property order and the values decide the fingerprint. Match throws UnauthorizedAccessException
 /// on a changed replay. Version throws DbUpdateConcurrencyException on a stale version. Scope
 /// rejects an empty tenant id or one that differs from the context's tenant.
 /// </summary>
 private static ReceivingDraftMutation Audit(ReceivingDraft d,Guid op,DraftMutationAction a,string actor,PlatformRole role,string fp,string evidence)=>new(d,op,a,actor,role,fp,evidence,DateTimeOffset.UtcNow);internal static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(x))));private static void Match(string a,string b){if(a!=b)throw new UnauthorizedAccessException("Operation replay context mismatch.");}private static void Version(long a,long b){if(a!=b)throw new DbUpdateConcurrencyException("Stale Receiving version.");}private void Scope(Guid id){if(id==Guid.Empty || db.TenantId!=id)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
}
