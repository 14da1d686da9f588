/*
 * Runs a purchasing workspace over receiving drafts: it opens a manual draft for one supplier,
 * turns barcode scans into resolved draft lines, finalizes the draft into a goods receiving,
 * cancels it, and reports whether finalization is allowed. Each public method first checks tenant
 * and store scope. Every method except the availability query then reloads the draft or receiving
 * for the caller's snapshot. Callers must pass the snapshot returned by the previous call, because
 * stale versions are rejected. The actual mutations go to EfReceivingDraftService and
 * EfGoodsReceivingService. Each caller operation id gives sub-steps derived ids through Child, so
 * a retried operation reuses the same ids.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;
namespace Jallavan.Infrastructure;
public sealed class EfPurchasingWorkspaceOperations(FoundationDbContext db,IClock clock,IReceivingFinalizationAuthorization? finalizationAuthorization = null):IPurchasingWorkspaceOperations{
 private readonly FoundationDbContext d=db;
 private readonly IClock clock=clock;
 /// <summary>
 /// When null, CommitAsync and GetFinalizationAvailabilityAsync use the default authorization, but
 /// FinalizeAsync receives this value unchanged.
 /// </summary>
 private readonly IReceivingFinalizationAuthorization? finalizationAuthorization=finalizationAuthorization;
 public async Task<PurchasingReceivingDraft> OpenDirectReceivingAsync(PurchasingSessionContext c,Guid supplierId,Guid operationId,CancellationToken ct=default){Scope(c);var service=new EfReceivingDraftService(d,clock);var draft=await service.CreateAsync(new CreateReceivingDraftCommand(c.TenantId,c.StoreId,ReceivingSourceType.MANUAL,null,operationId,c.Actor,c.ActorRole),ct);
  // A draft returned with a supplier already set means this operation id was seen before. It is
  // only accepted when its supplier and store match this call.
  if(draft.SupplierId is not null){if(draft.SupplierId!=supplierId||draft.StoreId!=c.StoreId)throw new UnauthorizedAccessException("Receiving draft replay context mismatch.");return Snapshot(draft);}
  // SingleAsync throws when the supplier is missing or not ACTIVE, so no header is written for it.
  var supplier=await d.Suppliers.AsNoTracking().SingleAsync(x=>x.Id==supplierId&&x.Status==SupplierStatus.ACTIVE,ct);
  // The header gets its own id derived from "header", so it does not collide with the create step
  // that used operationId. Its date is the clock's current UTC date.
  draft=await service.SetHeaderAsync(new SetReceivingHeaderCommand(c.TenantId,draft.Id,draft.Version,supplier.Id,supplier.DisplayName??supplier.LegalName,null,null,null,null,DateOnly.FromDateTime(clock.UtcNow.UtcDateTime),"HUF",Child(operationId,"header"),c.Actor,c.ActorRole),ct);return new(draft.Id,draft.Version,supplier.Id);
 }
 public async Task<PurchasingScanResult> ScanAsync(PurchasingSessionContext c,PurchasingReceivingDraft snapshot,string barcode,Guid operationId,CancellationToken ct=default){Scope(c);if(string.IsNullOrWhiteSpace(barcode))throw new ArgumentException("BARCODE_REQUIRED",nameof(barcode));
  // The draft is loaded tracked and scoped to the store. A supplier change since the snapshot is
  // refused before any lookup.
  var draft=await d.ReceivingDrafts.SingleAsync(x=>x.Id==snapshot.DraftId&&x.StoreId==c.StoreId,ct);if(draft.SupplierId!=snapshot.SupplierId)throw new InvalidOperationException("SUPPLIER_CHANGED");
  // The unknown-barcode, inactive-product and missing-mapping outcomes return the unchanged draft
  // with no line and make no writes.
  var productBarcode=await d.Barcodes.AsNoTracking().SingleOrDefaultAsync(x=>x.Value==barcode&&x.Status==RecordStatus.ACTIVE,ct);if(productBarcode is null)return new(PurchasingScanState.UNKNOWN_BARCODE,Snapshot(draft),null,"UNKNOWN_BARCODE");
  var product=await d.Products.AsNoTracking().SingleAsync(x=>x.Id==productBarcode.ProductId,ct);if(product.Status!=ProductStatus.ACTIVE)return new(PurchasingScanState.UNKNOWN_BARCODE,Snapshot(draft),null,"PRODUCT_NOT_ACTIVE");
  var mapping=await d.SupplierProductMappings.AsNoTracking().SingleOrDefaultAsync(x=>x.SupplierId==snapshot.SupplierId&&x.ProductId==product.Id&&x.Status==SupplierMappingStatus.ACTIVE,ct);if(mapping is null)return new(PurchasingScanState.SUPPLIER_MAPPING_REQUIRED,Snapshot(draft),null,"SUPPLIER_MAPPING_REQUIRED");
  var replay=await d.ReceivingDraftMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==operationId,ct);
  // A recorded mutation for this operation id is treated as a retried scan. It returns the
  // existing line with 0 added and 0 ordered, and the version check below is not applied.
  if(replay is not null){if(replay.DraftId!=draft.Id)throw new UnauthorizedAccessException("Scan replay context mismatch.");var existing=await d.ReceivingDraftLines.AsNoTracking().SingleOrDefaultAsync(x=>x.DraftId==draft.Id&&x.ProductId==product.Id,ct)??throw new UnauthorizedAccessException("Scan replay barcode context mismatch.");return new(PurchasingScanState.RESOLVED,Snapshot(draft),Projection(existing,product,mapping,barcode,0m,productBarcode.Multiplier),"SCAN_REPLAYED");}
  // The version check runs only after replay detection, so a retry with an older snapshot still
  // succeeds.
  if(draft.Version!=snapshot.Version)throw new DbUpdateConcurrencyException("Stale Receiving Draft version.");
  var service=new EfReceivingDraftService(d,clock);var line=await d.ReceivingDraftLines.SingleOrDefaultAsync(x=>x.DraftId==draft.Id&&x.ProductId==product.Id,ct);
  if(line is null){
   var multiplier=productBarcode.Multiplier;
   // A new line starts with the barcode multiplier as its quantity. Its source key is "SCAN:"
   // followed by the operation id as 32 hex digits. It is resolved at once under the derived
   // "resolve" id.
   var created=await service.AddLineAsync(new(c.TenantId,draft.Id,Input(mapping,product,barcode,$"SCAN:{operationId:N}",multiplier),operationId,c.Actor,c.ActorRole),ct);line=await service.ResolveLineAsync(new(c.TenantId,draft.Id,created.Id,created.Version,false,Child(operationId,"resolve"),c.Actor,c.ActorRole),ct);
  }else{
   // Repeated scans add to the accepted quantity. For example, 6 already accepted plus a package
   // barcode with multiplier 12 gives 18.
   var quantity=(line.AcceptedPhysicalQuantity??0)+productBarcode.Multiplier;
   line=await service.UpdateLineAsync(new(c.TenantId,draft.Id,line.Id,line.Version,Input(mapping,product,barcode,line.SourceLineKey,quantity),operationId,c.Actor,c.ActorRole),ct);line=await service.ResolveLineAsync(new(c.TenantId,draft.Id,line.Id,line.Version,false,Child(operationId,"resolve"),c.Actor,c.ActorRole),ct);
  }draft=await d.ReceivingDrafts.AsNoTracking().SingleAsync(x=>x.Id==draft.Id,ct);
  // Sums the ordered quantity on non-removed lines for this product, across this store's orders
  // from this supplier whose status is CLOSED or CANCELLED. The sum is 0 when none match.
  var ordered=await d.PurchaseOrders.AsNoTracking().Join(d.PurchaseOrderLines.AsNoTracking(),p=>p.Id,l=>l.PurchaseOrderId,(p,l)=>new{p,l}).Where(x=>x.p.StoreId==c.StoreId&&x.p.SupplierId==snapshot.SupplierId&&x.l.ProductId==product.Id&&!x.l.Removed&&(x.p.Status==PurchaseOrderStatus.CLOSED||x.p.Status==PurchaseOrderStatus.CANCELLED)).SumAsync(x=>x.l.OrderedMerchandiseQuantity,ct);
  // A PACKAGE barcode reports its multiplier with up to six decimals, for example 12 gives "12 db
  // hozzáadva". Any other barcode type reports 1.
  return new(PurchasingScanState.RESOLVED,Snapshot(draft),Projection(line,product,mapping,barcode,ordered,productBarcode.Multiplier),productBarcode.Type==BarcodeType.PACKAGE?$"{productBarcode.Multiplier:0.######} db hozzáadva":"1 db hozzáadva");
 }
 public async Task<PurchasingCommitResult> CommitAsync(PurchasingSessionContext c,PurchasingReceivingDraft snapshot,Guid operationId,CancellationToken ct=default){
  Scope(c);
  var authority=finalizationAuthorization??DefaultReceivingFinalizationAuthorization.Instance;
  // Authorization is required before the replay lookup, so a replayed commit is also checked.
  await authority.RequireAsync(c.TenantId,c.StoreId,c.Actor,c.ActorRole,ct);
  var existing=await d.GoodsReceivings.AsNoTracking().SingleOrDefaultAsync(x=>x.FinalizationOperationId==operationId,ct);
  if(existing is not null){
   // A replay is only returned for the same draft and store. It is flagged as replayed without
   // touching the draft.
   if(existing.SourceDraftId!=snapshot.DraftId||existing.StoreId!=c.StoreId)throw new UnauthorizedAccessException("Finalization replay context mismatch.");
   return new(existing.Id,existing.Reference,true);
  }
  var draft=await d.ReceivingDrafts.SingleAsync(x=>x.Id==snapshot.DraftId&&x.StoreId==c.StoreId,ct);
  if(draft.Version!=snapshot.Version)throw new DbUpdateConcurrencyException("Stale Receiving Draft version.");
  // A draft that is not READY is first marked ready under the derived "ready" id. Finalization
  // then uses the version that step returns.
  if(draft.Status!=ReceivingDraftStatus.READY)draft=await new EfReceivingDraftService(d,clock).MarkReadyAsync(new(c.TenantId,draft.Id,draft.Version,Child(operationId,"ready"),c.Actor,c.ActorRole),ct);
  var receiving=await new EfGoodsReceivingService(d,clock,null,finalizationAuthorization).FinalizeAsync(new(c.TenantId,draft.Id,draft.Version,operationId,c.Actor,c.ActorRole,"Phase 6D purchasing workspace"),ct);
  return new(receiving.Receiving.Id,receiving.Receiving.Reference,receiving.Replayed);
 }
 public async Task<PurchasingFinalizationAvailability> GetFinalizationAvailabilityAsync(PurchasingSessionContext c,CancellationToken ct=default){
  Scope(c);
  var authority=finalizationAuthorization??DefaultReceivingFinalizationAuthorization.Instance;
  // Only resolves the access decision and does not throw, unlike RequireAsync in CommitAsync.
  var access=await authority.ResolveAsync(c.TenantId,c.StoreId,c.Actor,c.ActorRole,ct);
  return new(access.Granted,access.CapabilityKey,access.Reason);
 }
 public async Task CancelAsync(PurchasingSessionContext c,PurchasingReceivingDraft snapshot,Guid operationId,CancellationToken ct=default){Scope(c);
  // Cancelling an already cancelled draft returns before the version check, so a repeated cancel
  // with a stale snapshot ends quietly.
  var draft=await d.ReceivingDrafts.SingleAsync(x=>x.Id==snapshot.DraftId&&x.StoreId==c.StoreId,ct);if(draft.Status==ReceivingDraftStatus.CANCELLED)return;if(draft.Version!=snapshot.Version)throw new DbUpdateConcurrencyException("Stale Receiving Draft version.");await new EfReceivingDraftService(d,clock).CancelAsync(new(c.TenantId,draft.Id,draft.Version,operationId,c.Actor,c.ActorRole,"Cancelled from Phase 6D purchasing workspace"),ct);
 }
 /// <summary>
 /// Builds a manual merchandise line from the supplier mapping and the product. The same quantity
 /// fills three quantity slots, and the DRS flag follows the product's state.
 /// </summary>
 private static ReceivingLineInput Input(SupplierProductMapping m,TenantProduct p,string barcode,string sourceLineKey,decimal quantity)=>new(ReceivingLineClassification.MERCHANDISE,ReceivingLineClassification.MERCHANDISE,sourceLineKey,ReceivingEvidenceProvenance.MANUAL,m.SupplierItemCode,m.SupplierItemCode,m.SupplierDescription,p.Name,barcode,barcode,null,m.OrderUnit,m.PackageMultiplier,quantity,quantity,quantity,null,null,null,null,null,null,null,p.DrsState==DrsState.ON,null);
 /// <summary>
 /// Throws when the draft has no supplier, so it is only called after the header is set.
 /// </summary>
 private static PurchasingReceivingDraft Snapshot(ReceivingDraft d)=>new(d.Id,d.Version,d.SupplierId!.Value);
 /// <summary>
 /// The size text joins amount and unit, for example 0.5 and "l" give "0.5 l". A missing accepted
 /// quantity shows as 0.
 /// </summary>
 private static PurchasingReceivingLine Projection(ReceivingDraftLine l,TenantProduct p,SupplierProductMapping m,string barcode,decimal ordered,decimal added)=>new(l.Id,l.Version,p.Id,barcode,m.SupplierItemCode,p.Name,$"{p.Amount:0.######} {p.Unit}",ordered,0m,l.AcceptedPhysicalQuantity??0m,l.BruttoUnit,p.DrsState==DrsState.ON,added);
 /// <summary>
 /// Rejects empty tenant or store ids, and any tenant that differs from the one the DbContext is
 /// bound to.
 /// </summary>
 private void Scope(PurchasingSessionContext c){if(c.TenantId==Guid.Empty||c.StoreId==Guid.Empty||d.TenantId!=c.TenantId)throw new UnauthorizedAccessException("Tenant/Store context mismatch.");}
 /// <summary>
 /// XORs the first 16 bytes of the SHA-256 of the discriminator into the root id. The same root and
 /// discriminator always give the same id on retry, while different discriminators give different
 /// ids.
 /// </summary>
 private static Guid Child(Guid root,string discriminator){var b=root.ToByteArray();var h=SHA256.HashData(Encoding.UTF8.GetBytes(discriminator));for(var i=0;i<16;i++)b[i]^=h[i];return new(b);}
}
