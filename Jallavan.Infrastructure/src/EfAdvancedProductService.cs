/*
 * Reads and saves a product's commercial figures together with its single active package barcode,
 * and both paths require a manager and a matching tenant scope. A save first checks whether an
 * active barcode already carries the command's operation ID and, if so, answers from stored state
 * without writing. Otherwise it locks the product row inside a serializable transaction, checks
 * the caller's expected product version and expected barcode ID, updates purchase cost and margin,
 * and then keeps, replaces or retires the package barcode before committing.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfAdvancedProductService:IAdvancedProductService{FoundationDbContext db;IAdvancedProductFailureInjector? failures;
public EfAdvancedProductService(FoundationDbContext db,IAdvancedProductFailureInjector? failures=null){this.db=db;this.failures=failures;}
public async Task<AdvancedProductSnapshot>GetAsync(Guid tenantId,Guid productId,ManagementActor actor,CancellationToken ct=default){ManagementAuthorization.RequireManager(actor);Scope(tenantId);var p=await db.Products.AsNoTracking().SingleAsync(x=>x.Id==productId,ct);var b=await db.Barcodes.AsNoTracking().Where(x=>x.ProductId==productId&&x.Type==BarcodeType.PACKAGE&&x.Status==RecordStatus.ACTIVE).OrderBy(x=>x.CreatedAt).ThenBy(x=>x.Id).FirstOrDefaultAsync(ct);return Snapshot(p,b);}
/// <summary>
/// Package EAN and quantity must both be given or both be absent. A replay succeeds only when the
/// stored barcode and product match every field of the command; a replayed command without an EAN
/// always throws OPERATION_CONTEXT_MISMATCH.
/// </summary>
public async Task<AdvancedProductSnapshot>SaveAsync(SaveAdvancedProductCommand c,CancellationToken ct=default){ManagementAuthorization.RequireManager(c.Actor);Scope(c.TenantId);if(c.OperationId==Guid.Empty)throw new ArgumentException("Operation ID required.");if((string.IsNullOrWhiteSpace(c.PackageEan)||c.PackageQuantity is null)&&(!string.IsNullOrWhiteSpace(c.PackageEan)||c.PackageQuantity is not null))throw new ArgumentException("Package EAN and quantity are a single draft.");var replay=await db.Barcodes.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId&&x.Status==RecordStatus.ACTIVE,ct);if(replay is not null){var same=await db.Products.AsNoTracking().SingleAsync(x=>x.Id==c.ProductId,ct);if(string.IsNullOrWhiteSpace(c.PackageEan)||replay.ProductId!=c.ProductId||replay.Value!=c.PackageEan.Trim()||replay.Multiplier!=c.PackageQuantity!.Value||same.CurrentPurchaseCostBrutto!=c.PurchaseCostBrutto||same.TargetGrossMargin!=c.TargetGrossMargin)throw new InvalidOperationException("OPERATION_CONTEXT_MISMATCH");return Snapshot(same,replay);}
// The FOR UPDATE lock inside a serializable transaction makes concurrent saves of the same product
// wait on each other.
await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);TenantProduct product;ProductBarcode? replacement;product=await db.Products.FromSqlInterpolated($"SELECT * FROM jallavan.tenant_products WHERE id={c.ProductId} FOR UPDATE").SingleAsync(ct);
// The earliest active package barcode, ordered by CreatedAt and then Id as in GetAsync, counts as
// current. The caller must send its Id, or null when there is none.
if(product.Version!=c.ExpectedProductVersion)throw new DbUpdateConcurrencyException("Product version conflict.");var current=await db.Barcodes.Where(x=>x.ProductId==product.Id&&x.Type==BarcodeType.PACKAGE&&x.Status==RecordStatus.ACTIVE).OrderBy(x=>x.CreatedAt).ThenBy(x=>x.Id).FirstOrDefaultAsync(ct);if(current?.Id!=c.ExpectedPackageBarcodeId)throw new DbUpdateConcurrencyException("Package barcode version conflict.");
product.UpdateCommercials(product.BaseSellingPriceBrutto,c.PurchaseCostBrutto,c.TargetGrossMargin,product.TaxClassId);replacement=current;
// A new barcode is created only when the value or multiplier differs, for example current "4000"
// with quantity 6 against a draft of "4000" with quantity 12. The old one is retired and flushed
// before the new row, which records the operation ID used for replay and the previous barcode's
// Id, is added.
if(!string.IsNullOrWhiteSpace(c.PackageEan)){if(current is null||current.Value!=c.PackageEan.Trim()||current.Multiplier!=c.PackageQuantity!.Value){current?.Retire();await db.SaveChangesAsync(ct);var tenant=await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct);replacement=new ProductBarcode(tenant,product,c.PackageEan.Trim(),BarcodeType.PACKAGE,c.PackageQuantity!.Value,"ADVANCED_PRODUCT",c.OperationId,current?.Id);db.Add(replacement);}}
else{current?.Retire();replacement=null;}
// The injected failure fires after the changes are flushed but before the commit, so a throw there
// rolls the whole save back.
await db.SaveChangesAsync(ct);if(failures is not null)await failures.HitAsync(AdvancedProductFailurePoint.AFTER_BARCODE_REPLACEMENT,ct);await tx.CommitAsync(ct);return Snapshot(product,replacement);}
static AdvancedProductSnapshot Snapshot(TenantProduct p,ProductBarcode? b)=>new(p.Id,p.Version,p.CurrentPurchaseCostBrutto,p.TargetGrossMargin,b?.Id,b?.Value,b?.Multiplier);
/// <summary>
/// The tenant ID must be non-empty and equal the context's TenantId.
/// </summary>
void Scope(Guid tenantId){if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");}}
