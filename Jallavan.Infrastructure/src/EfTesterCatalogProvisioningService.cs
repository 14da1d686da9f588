/*
 * Creates a synthetic tester catalog entry for one tenant and store: a category, a subcategory, a
 * product, its barcode, a primary category assignment, an opening inventory balance, a tracking
 * epoch and a receiving movement. ProvisionAsync first checks tenant scope and the command, then
 * opens a serializable transaction and looks up an active barcode with the command's SKU. If one
 * exists, Existing reloads the stored rows and returns them as a replay only when they match the
 * command; otherwise the call throws. If none exists, it rejects name collisions, builds and adds
 * the rows, obtains write authorization from InventoryCoordinator, saves and commits.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfTesterCatalogProvisioningService : ITesterCatalogProvisioningService
{
 FoundationDbContext db;
 public EfTesterCatalogProvisioningService(FoundationDbContext db) { this.db=db; }
 public async Task<TesterCatalogProvisioningResult> ProvisionAsync(ProvisionTesterCatalogCommand c,CancellationToken ct=default){
  Scope(c.TenantId); Validate(c);
  // Serializable isolation makes the existence and collision reads below and the later inserts act
  // as one unit against concurrent transactions.
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // The SKU serves as the idempotency key. SingleOrDefaultAsync throws if more than one active
  // barcode has this value.
  var existingBarcode=await db.Barcodes.SingleOrDefaultAsync(x=>x.Value==c.Sku&&x.Status==RecordStatus.ACTIVE,ct);
  if(existingBarcode is not null){
   var replay=await Existing(c,existingBarcode,ct); await tx.CommitAsync(ct); return replay;
  }
  // Both collision checks consider only ACTIVE rows. A second run with a new SKU but the same
  // category names fails here instead of reusing the existing categories.
  if(await db.Products.AnyAsync(x=>x.DisplayCode==c.DisplayCode&&x.Status==ProductStatus.ACTIVE,ct))throw new InvalidOperationException("TESTER_CATALOG_DISPLAY_CODE_COLLISION");
  if(await db.Categories.AnyAsync(x=>(x.Name==c.CategoryName||x.Name==c.SubcategoryName)&&x.Status==RecordStatus.ACTIVE,ct))throw new InvalidOperationException("TESTER_CATALOG_CATEGORY_COLLISION");
  var tenant=await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct); var store=await db.Stores.SingleAsync(x=>x.Id==c.StoreId,ct);
  var category=new TenantCategory(tenant,c.CategoryName,9000,null,true);
  // Passing category as the parent is the link that Existing later follows through ParentId.
  var subcategory=new TenantCategory(tenant,c.SubcategoryName,9010,category,true);
  var product=new TenantProduct(tenant,c.ProductName,c.Amount,c.Unit,c.SellingPriceBrutto,c.PurchaseCostBrutto,c.TargetGrossMargin,null,c.DisplayCode,null,DrsState.OFF,null,c.AgeRestricted,"JALLAVAN TESTER","JALLAVAN TESTER",1m);
  var barcode=new ProductBarcode(tenant,product,c.Sku,BarcodeType.UNIT,1,"TESTER_COMMISSIONING",c.OperationId);
  var assignment=new ProductCategoryAssignment(tenant,product,subcategory,true);
  var balance=new InventoryBalance(tenant,store,product,c.OpeningQuantity);
  var epoch=new InventoryTrackingEpoch(balance,InventoryTrackingEpochKind.OPENING,c.OpeningQuantity,c.OperationId,c.Actor,"Step 2C synthetic Tester opening inventory",c.EffectiveAt);
  // Epoch and movement reference each other. The epoch id is attached here, the movement's id is
  // linked back at 32, and one SaveChangesAsync persists both.
  balance.AttachOpeningEpoch(epoch.Id);
  // The reference is "TESTER-" plus the 32-digit "N" form of the GUID, cut to 27 characters, so it
  // keeps only the first 20 hex digits.
  var opening=new InventoryMovement(balance,InventoryMovementType.RECEIVING_IN,InventoryDirection.IN,c.OpeningQuantity,true,InventoryOrigin.RECEIVING,InventorySourceType.GOODS_RECEIPT,balance.Id,balance.Id,c.OperationId,$"TESTER-{c.OperationId:N}"[..27],c.Actor,c.EffectiveAt,0,c.OpeningQuantity,product.Id,trackingEpochId:epoch.Id,ledgerSequence:1);
  epoch.LinkBaseline(opening.Id);
  db.AddRange(category,subcategory,product,barcode,assignment,balance,epoch,opening);
  // Authorization runs after the rows are added and before SaveChangesAsync.
  await InventoryCoordinator.AuthorizeWrite(db,ct);
  await db.SaveChangesAsync(ct);
  await tx.CommitAsync(ct);
  return new(product.Id,category.Id,subcategory.Id,barcode.Value,product.BaseSellingPriceBrutto,balance.Quantity,false);
 }
 /// <summary>
 /// Reloads the stored rows in a chain: barcode, then product, then active primary assignment, then
 /// subcategory, then parent category, then the balance for the command's store and its
 /// RECEIVING_IN movement.
 /// </summary>
 async Task<TesterCatalogProvisioningResult> Existing(ProvisionTesterCatalogCommand c,ProductBarcode barcode,CancellationToken ct){
  var product=await db.Products.SingleAsync(x=>x.Id==barcode.ProductId,ct);
  var assignment=await db.ProductCategoryAssignments.SingleOrDefaultAsync(x=>x.ProductId==product.Id&&x.Status==RecordStatus.ACTIVE&&x.IsPrimary,ct);
  var subcategory=assignment is null?null:await db.Categories.SingleOrDefaultAsync(x=>x.Id==assignment.CategoryId,ct);
  Guid? parentId=subcategory?.ParentId;var category=parentId is {} p?await db.Categories.SingleOrDefaultAsync(x=>x.Id==p,ct):null;
  var balance=await db.InventoryBalances.SingleOrDefaultAsync(x=>x.StoreId==c.StoreId&&x.ProductId==product.Id,ct);
  var opening=balance is null?null:await db.InventoryMovements.SingleOrDefaultAsync(x=>x.InventoryBalanceId==balance.Id&&x.Type==InventoryMovementType.RECEIVING_IN,ct);
  // Any difference from the command throws instead of returning the stored data. This includes the
  // same SKU arriving with a different OperationId.
  if(barcode.OperationId!=c.OperationId||barcode.Provenance!="TESTER_COMMISSIONING"||barcode.Multiplier!=1||product.Name!=c.ProductName||product.DisplayCode!=c.DisplayCode||product.Amount!=c.Amount||product.Unit!=c.Unit||product.BaseSellingPriceBrutto!=c.SellingPriceBrutto||product.CurrentPurchaseCostBrutto!=c.PurchaseCostBrutto||product.TargetGrossMargin!=c.TargetGrossMargin||product.AgeRestricted!=c.AgeRestricted||product.DrsState!=DrsState.OFF||product.Status!=ProductStatus.ACTIVE||subcategory is null||subcategory.Name!=c.SubcategoryName||!subcategory.WebshopEnabled||subcategory.Status!=RecordStatus.ACTIVE||category is null||category.Name!=c.CategoryName||!category.WebshopEnabled||category.Status!=RecordStatus.ACTIVE||balance is null||balance.Quantity!=c.OpeningQuantity||opening is null||opening.OperationId!=c.OperationId||opening.Quantity!=c.OpeningQuantity||opening.Actor!=c.Actor||opening.OccurredAt!=c.EffectiveAt.ToUniversalTime())throw new InvalidOperationException("TESTER_CATALOG_OPERATION_CONTEXT_MISMATCH");
  // The null checks above guarantee category, subcategory and balance here. true marks a replay.
  return new(product.Id,category.Id,subcategory.Id,barcode.Value,product.BaseSellingPriceBrutto,balance.Quantity,true);
 }
 static void Validate(ProvisionTesterCatalogCommand c){
  // Validate runs before any database access, so an invalid command never opens a transaction.
  if(c.TenantId==Guid.Empty||c.StoreId==Guid.Empty||c.OperationId==Guid.Empty)throw new InvalidOperationException("TESTER_CATALOG_PLAN_INVALID");
  // The prefix checks are ordinal and case-sensitive, so "Jallavan Tester" fails.
  if(!c.ProductName.StartsWith("JALLAVAN TESTER",StringComparison.Ordinal)||!c.DisplayCode.StartsWith("TESTER-",StringComparison.Ordinal)||!c.CategoryName.StartsWith("JALLAVAN TESTER",StringComparison.Ordinal)||!c.SubcategoryName.StartsWith("JALLAVAN TESTER",StringComparison.Ordinal))throw new InvalidOperationException("TESTER_CATALOG_SYNTHETIC_IDENTITY_REQUIRED");
  // An opening quantity of zero is allowed. A SKU of 256 characters passes, and 257 fails.
  if(string.IsNullOrWhiteSpace(c.Sku)||c.Sku.Length>256||c.OpeningQuantity<0)throw new InvalidOperationException("TESTER_CATALOG_PLAN_INVALID");
  if(c.EffectiveAt.Offset!=TimeSpan.Zero)throw new InvalidOperationException("TESTER_CATALOG_UTC_REQUIRED");
 }
 /// <summary>
 /// A mismatch throws UnauthorizedAccessException, not InvalidOperationException, so callers can
 /// tell scope errors from plan errors.
 /// </summary>
 void Scope(Guid tenantId){if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("TESTER_CATALOG_TENANT_SCOPE_MISMATCH");}
}
