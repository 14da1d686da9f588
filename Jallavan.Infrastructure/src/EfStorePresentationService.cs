/*
 * Reads and saves a store's receipt presentation settings together with its opening hours. Reading
 * needs staff rights, while saving needs a manager and a tenant ID that matches the context. A
 * save requires exactly seven opening-hour drafts with distinct days. It then locks the
 * configuration row in a serializable transaction, checks versions, updates the configuration and
 * upserts one row per day. After committing it re-reads the hours to build the result.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfStorePresentationService:IStorePresentationService{FoundationDbContext db;
public EfStorePresentationService(FoundationDbContext db)=>this.db=db;
public async Task<StorePresentationSnapshot>GetAsync(Guid tenantId,Guid storeId,ManagementActor actor,CancellationToken ct=default){ManagementAuthorization.RequireStaff(actor);Scope(tenantId);var config=await db.ReceiptStoreConfigurations.AsNoTracking().SingleAsync(x=>x.StoreId==storeId,ct);var hours=await db.StoreOpeningHours.AsNoTracking().Where(x=>x.StoreId==storeId).OrderBy(x=>x.DayOfWeek).ToListAsync(ct);return Snapshot(config,hours);}
/// <summary>
/// Seven drafts that name Monday twice give only six distinct days, so the save is rejected.
/// </summary>
public async Task<StorePresentationSnapshot>SaveAsync(SaveStorePresentationCommand c,CancellationToken ct=default){ManagementAuthorization.RequireManager(c.Actor);Scope(c.TenantId);if(c.OperationId==Guid.Empty||c.OpeningHours.Count!=7||c.OpeningHours.Select(x=>x.DayOfWeek).Distinct().Count()!=7)throw new ArgumentException("A complete seven-day opening-hours draft and operation ID are required.");
await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var config=await db.ReceiptStoreConfigurations.FromSqlInterpolated($"SELECT * FROM jallavan.receipt_store_configurations WHERE store_id={c.StoreId} FOR UPDATE").SingleAsync(ct);
if(config.Version!=c.ExpectedConfigurationVersion)throw new DbUpdateConcurrencyException("Store configuration version conflict.");
// The legal business name, tax number and company registration are copied from the stored row, so
// this save cannot change them.
config.Update(c.StoreCode,config.LegalBusinessName,c.StoreDisplayName,c.Address,config.TaxNumber,c.Locale,config.CompanyRegistration,c.Contact);
var tenant=await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct);var store=await db.Stores.SingleAsync(x=>x.Id==c.StoreId,ct);
var existing=await db.StoreOpeningHours.Where(x=>x.StoreId==c.StoreId).ToDictionaryAsync(x=>x.DayOfWeek,ct);
// Days that already have a row are updated, and their version is checked only when the draft
// supplies ExpectedVersion. Days without a row are inserted as new.
foreach(var d in c.OpeningHours){if(existing.TryGetValue(d.DayOfWeek,out var hour)){if(d.ExpectedVersion is not null&&hour.Version!=d.ExpectedVersion.Value)throw new DbUpdateConcurrencyException("Opening-hours version conflict.");hour.Update(d.IsOpen,d.OpenTime,d.CloseTime);}else db.Add(new StoreOpeningHour(tenant,store,d.DayOfWeek,d.IsOpen,d.OpenTime,d.CloseTime));}
// Hours are re-read after the commit so the snapshot carries the versions of newly inserted rows,
// ordered by day.
await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);var h=await db.StoreOpeningHours.AsNoTracking().Where(x=>x.StoreId==c.StoreId).OrderBy(x=>x.DayOfWeek).ToListAsync(ct);return Snapshot(config,h);}
static StorePresentationSnapshot Snapshot(ReceiptStoreConfiguration c,IReadOnlyList<StoreOpeningHour> h)=>new(c.StoreId,c.Version,c.StoreCode,c.StoreDisplayName,c.Address,c.Locale,c.Contact,h.Select(x=>new StoreOpeningHourDraft(x.DayOfWeek,x.IsOpen,x.OpenTime,x.CloseTime,x.Version)).ToArray());
void Scope(Guid tenantId){if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");}}
