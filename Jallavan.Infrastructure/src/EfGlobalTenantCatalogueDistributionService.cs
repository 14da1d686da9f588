/*
 * Copies a global product catalogue change log into each tenant's database. A cutover sequence is
 * read from the platform context and seeded once as the tenant's checkpoint. Each convergence then
 * reads the changes after that checkpoint in batches and mirrors the products, metadata and
 * barcodes locally. It records one delivery per change and advances the checkpoint. Both tenant
 * operations run inside a ReadCommitted transaction behind a PostgreSQL transaction-scoped
 * advisory lock keyed by tenant, so concurrent runs for one tenant are serialized.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfGlobalTenantCatalogueDistributionService:IGlobalTenantCatalogueDistributionService
{
/// <summary>
/// Provenance is stamped on barcodes created here; retirement only touches barcodes whose
/// provenance starts with GLOBAL_MASTER.
/// </summary>
private TenantDbContextFactory _factory;private IClock _clock;private const string Provenance="GLOBAL_MASTER_INCREMENTAL";
public EfGlobalTenantCatalogueDistributionService(TenantDbContextFactory factory,IClock clock){_factory=factory;_clock=clock;}
/// <summary>
/// An empty change log yields 0, so a checkpoint seeded from it later replays every change.
/// </summary>
public async Task<long> CaptureCutoverAsync(CancellationToken cancellationToken=default){await using var db=_factory.CreatePlatformIdentityProvisioningContext();return await db.GlobalCatalogueChanges.AsNoTracking().MaxAsync(x=>(long?)x.Sequence,cancellationToken)??0;}
/// <summary>
/// A checkpoint is inserted only when the tenant context sees none, so repeated calls keep the
/// first cutover. The lock stops two callers from both seeing none.
/// </summary>
public async Task EnsureCheckpointAsync(Guid tenantId,long cutoverSequence,CancellationToken cancellationToken=default)
{if(tenantId==Guid.Empty||cutoverSequence<0)throw new ArgumentException("GLOBAL_CATALOGUE_CHECKPOINT_INVALID");await using var db=_factory.Create(tenantId);await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,cancellationToken);await Lock(db,tenantId,cancellationToken);if(!await db.TenantGlobalCatalogueCheckpoints.AnyAsync(cancellationToken)){db.Add(new TenantGlobalCatalogueCheckpoint(tenantId,cutoverSequence,_clock.UtcNow));await db.SaveChangesAsync(cancellationToken);}await tx.CommitAsync(cancellationToken);}
/// <summary>
/// Applies the tenant's next batch of global changes after its checkpoint, in sequence order and
/// under the tenant lock: each change is mirrored (or logged as a conflict), its delivery is
/// recorded, and the checkpoint advances to the last handled sequence in the same transaction.
/// A tenant without a checkpoint has not been cut over and is refused.
/// </summary>
public async Task<GlobalCatalogueDistributionResult> ConvergeAsync(Guid tenantId,int batchSize=100,CancellationToken cancellationToken=default)
{if(tenantId==Guid.Empty||batchSize<1)throw new ArgumentException("GLOBAL_CATALOGUE_CONVERGE_INVALID");await using var db=_factory.Create(tenantId);await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,cancellationToken);await Lock(db,tenantId,cancellationToken);
// SingleOrDefaultAsync throws if the context holds more than one checkpoint row.
var checkpoint=await db.TenantGlobalCatalogueCheckpoints.SingleOrDefaultAsync(cancellationToken)??throw new InvalidOperationException("GLOBAL_CATALOGUE_CHECKPOINT_MISSING");var previous=checkpoint.LastAppliedSequence;
// One more row than the batch is read only to tell whether more changes are waiting.
var changes=await db.GlobalCatalogueChanges.AsNoTracking().Where(x=>x.Sequence>previous).OrderBy(x=>x.Sequence).Take(batchSize+1).ToListAsync(cancellationToken);var batch=changes.Take(batchSize).ToList();int applied=0,conflicts=0;
// Saving after each change lets a later change in the batch find the local product created by an
// earlier one. The checkpoint advances past conflicts too, so a conflicting change is not retried.
foreach(var change in batch){var conflict=await Apply(db,tenantId,change,cancellationToken);if(conflict is null)applied++;else conflicts++;db.Add(new TenantGlobalCatalogueDelivery(tenantId,change,conflict is null?GlobalCatalogueDeliveryOutcome.APPLIED:GlobalCatalogueDeliveryOutcome.CONFLICT,conflict,_clock.UtcNow));checkpoint.Advance(change.Sequence,_clock.UtcNow);await db.SaveChangesAsync(cancellationToken);}
// For example, with checkpoint 4, batchSize 2 and changes 5, 6 and 7 waiting, 5 and 6 are applied
// and the result reports 4 to 6 with more pending.
await tx.CommitAsync(cancellationToken);return new(tenantId,previous,checkpoint.LastAppliedSequence,applied,conflicts,changes.Count>batchSize);}
/// <summary>
/// Returns null when applied, or a conflict code. Barcode payloads are validated before any lookup,
/// and a bad payload throws and rolls back the whole batch. A multiplier such as 1.5 passes, while
/// 0.0000001 fails because rounding to six places changes it.
/// </summary>
private async Task<string?> Apply(FoundationDbContext db,Guid tenantId,GlobalCatalogueChange change,CancellationToken ct)
{string? barcodeValue=null;var barcodeType=default(BarcodeType);decimal barcodeMultiplier=0;if(change.Kind is GlobalCatalogueChangeKind.BARCODE_UPSERT or GlobalCatalogueChangeKind.BARCODE_RETIRED){using var p=JsonDocument.Parse(change.PayloadJson);barcodeValue=Guard.Text(p.RootElement.GetProperty("Value").GetString(),256);barcodeType=(BarcodeType)p.RootElement.GetProperty("Type").GetInt32();barcodeMultiplier=p.RootElement.GetProperty("Multiplier").GetDecimal();if(!Enum.IsDefined(barcodeType)||barcodeMultiplier<=0||decimal.Round(barcodeMultiplier,6)!=barcodeMultiplier)throw new ArgumentException("GLOBAL_BARCODE_PAYLOAD_INVALID");}
var tenant=await db.Tenants.IgnoreQueryFilters().SingleAsync(x=>x.Id==tenantId,ct);var global=await db.GlobalProducts.AsNoTracking().SingleAsync(x=>x.Id==change.GlobalProductId,ct);
// A missing local product is created deactivated, with DRS off and zero for the three numeric
// values. Its name, amount, unit, brand and manufacturer are copied from the global product.
var local=await db.Products.IgnoreQueryFilters().SingleOrDefaultAsync(x=>x.TenantId==tenantId&&x.GlobalProductId==global.Id,ct);if(local is null){local=new TenantProduct(tenant,global.CanonicalName,global.Amount,global.Unit,0,0,0,null,null,global.Id,DrsState.OFF,null,false,global.Brand,global.Manufacturer);local.Deactivate();db.Add(local);}
var metadata=await db.TenantGlobalProductMetadata.SingleOrDefaultAsync(x=>x.GlobalProductId==global.Id,ct);if(metadata is null)db.Add(new TenantGlobalProductMetadata(tenantId,local.Id,global,_clock.UtcNow));else metadata.Refresh(global,_clock.UtcNow);
string?conflict=null;
// Retirement only retires an active barcode on this local product with global provenance. An
// upsert adds the barcode when none is active, and records a conflict when another product owns
// it. When the barcode is already on this product, it is left unchanged.
if(change.Kind is GlobalCatalogueChangeKind.BARCODE_UPSERT or GlobalCatalogueChangeKind.BARCODE_RETIRED){var barcode=await db.Barcodes.IgnoreQueryFilters().SingleOrDefaultAsync(x=>x.TenantId==tenantId&&x.Value==barcodeValue&&x.Status==RecordStatus.ACTIVE,ct);if(change.Kind==GlobalCatalogueChangeKind.BARCODE_RETIRED){if(barcode?.ProductId==local.Id&&barcode.Provenance.StartsWith("GLOBAL_MASTER",StringComparison.Ordinal))barcode.Retire();}else if(barcode is null)db.Add(new ProductBarcode(tenant,local,barcodeValue!,barcodeType,barcodeMultiplier,Provenance,Deterministic(tenantId, change.Id)));else if(barcode.ProductId!=local.Id){conflict="GLOBAL_BARCODE_TENANT_OWNERSHIP_CONFLICT";db.Add(new TenantGlobalCatalogueConflict(tenantId,change,conflict,JsonSerializer.Serialize(new{barcode=barcodeValue,tenantProductId=barcode.ProductId,globalProductId=global.Id}),_clock.UtcNow));}}
// The operation id derives from tenant and change, so reprocessing a change adds no second sync
// row. The version is floored at 1.
if(conflict is null){var operation=Deterministic(tenantId,change.Id);var exists=await db.CentralSyncChanges.AnyAsync(x=>x.OperationId==operation,ct);if(!exists)db.Add(new CentralSyncChange(tenantId,change.Kind==GlobalCatalogueChangeKind.PRODUCT_UPSERT?"GLOBAL_PRODUCT_METADATA":"PRODUCT_BARCODE",local.Id,Math.Max(1L,local.Version),JsonSerializer.Serialize(new{productId=local.Id,globalProductId=global.Id,change.Sequence,change.Kind}),_clock.UtcNow,operation,null,null,null));}return conflict;}
private static Task<int> Lock(FoundationDbContext db,Guid tenantId,CancellationToken ct)
{var key="jallavan-global-to-tenant:"+tenantId.ToString("N");return db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({key}, 0))",ct);}
/// <summary>
/// The first 16 bytes of SHA-256 over both N-format ids become the Guid, so the same pair always
/// gives the same value.
/// </summary>
private static Guid Deterministic(Guid tenantId,Guid changeId){var b=System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(tenantId.ToString("N")+changeId.ToString("N")));return new(b.AsSpan(0,16));}
}
