/*
 * Stores per-terminal peripheral bindings through EF Core and keeps each printer binding mirrored
 * in a printer target. Every save or unbind is logged as a mutation row keyed by operation id.
 * Both writes check tenant scope, manager rights and, when a feature service is given, the
 * DEVICE_CONFIGURATION feature before opening a serializable transaction. A repeated operation id
 * is a replay: save returns the stored binding after matching it, and unbind returns unchanged. A
 * cash drawer must reference an enabled receipt printer on its terminal, and that printer cannot
 * be unbound while such a drawer depends on it.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfDeviceBindingService:IDeviceBindingService
{
 /// <summary>
 /// When features is null, the feature check in both write paths is skipped.
 /// </summary>
 private FoundationDbContext db;private IClock clock;private IEffectiveFeatureService? features;
 public EfDeviceBindingService(FoundationDbContext db,IClock clock,IEffectiveFeatureService? features=null){this.db=db;this.clock=clock;this.features=features;}
 /// <summary>
 /// Context is awaited only so its SingleAsync calls throw when the store is missing or the
 /// terminal is not in that store.
 /// </summary>
 public async Task<IReadOnlyList<DeviceBindingSnapshot>> ListAsync(Guid tenantId,Guid storeId,Guid terminalId,CancellationToken ct=default){Scope(tenantId);await Context(storeId,terminalId,ct);return(await db.TerminalDeviceBindings.AsNoTracking().Where(x=>x.StoreId==storeId&&x.TerminalId==terminalId).OrderBy(x=>x.Role).ToListAsync(ct)).Select(Snapshot).ToArray();}
 public async Task<DeviceBindingSnapshot> SaveAsync(SaveDeviceBindingCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);DeviceAuthorization.RequireManager(c.Actor); if(features is not null) await features.RequireEnabledAsync(c.TenantId,c.StoreId,"DEVICE_CONFIGURATION",clock.UtcNow,ct); await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // The transaction-scoped advisory lock on a hash of tenant, terminal and role text serializes
  // concurrent saves for one slot. It is released at commit or rollback.
  await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({c.TenantId.ToString()+c.TerminalId.ToString()+c.Role.ToString()},0))",ct);
  var prior=await db.DeviceBindingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
  // On replay nothing is written. Match throws if store, terminal, role, identifier or adapter
  // differ from the first request.
  if(prior is not null){var replay=await db.TerminalDeviceBindings.SingleAsync(x=>x.Id==prior.BindingId,ct);Match(replay,c);await tx.CommitAsync(ct);return Snapshot(replay);}
  var (tenant,store,terminal)=await Context(c.StoreId,c.TerminalId,ct);
  var binding=await db.TerminalDeviceBindings.SingleOrDefaultAsync(x=>x.StoreId==c.StoreId&&x.TerminalId==c.TerminalId&&x.Role==c.Role,ct);
  var action=DeviceBindingMutationAction.CREATED;
  // A null ExpectedVersion means create. A non-null version with no row, or a version unequal to
  // the row's, throws a concurrency error. For example, expected 3 against stored 4 is stale.
  if(binding is null){if(c.ExpectedVersion is not null)throw new DbUpdateConcurrencyException("Binding no longer exists.");binding=new(tenant,store,terminal,c.Role,c.AdapterType,c.LocalIdentifier,c.FriendlyName,c.Profile,c.DependencyBindingId,c.OperationId,c.Actor.Reference);db.Add(binding);}
  else{if(c.ExpectedVersion!=binding.Version)throw new DbUpdateConcurrencyException("Stale device binding.");binding.Update(c.AdapterType,c.LocalIdentifier,c.FriendlyName,c.Profile,c.DependencyBindingId,c.OperationId,c.Actor.Reference);action=DeviceBindingMutationAction.UPDATED;}
  // This runs after create or update, so the binding's role and terminal are set before the
  // dependency and printer target are checked.
  ValidateDependency(binding,c.DependencyBindingId);await SyncPrinterTarget(tenant,store,terminal,binding,ct);
  // This row is what later calls find by OperationId to detect a replay.
  db.Add(new DeviceBindingMutation(binding,c.OperationId,action,c.Actor.Reference,$"{c.AdapterType}; {c.FriendlyName}; profile={c.Profile}",clock.UtcNow));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return Snapshot(binding);
 }
 public async Task UnbindAsync(UnbindDeviceCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);DeviceAuthorization.RequireManager(c.Actor); if(features is not null) await features.RequireEnabledAsync(c.TenantId,c.StoreId,"DEVICE_CONFIGURATION",clock.UtcNow,ct); await Context(c.StoreId,c.TerminalId,ct); await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // A mutation of any action with this operation id ends the call, so a reused id from a save also
  // makes unbind a no-op.
  if(await db.DeviceBindingMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct) is not null){await tx.CommitAsync(ct);return;}
  var binding=await db.TerminalDeviceBindings.SingleAsync(x=>x.StoreId==c.StoreId&&x.TerminalId==c.TerminalId&&x.Role==c.Role,ct);if(binding.Version!=c.ExpectedVersion)throw new DbUpdateConcurrencyException("Stale device binding.");
  // For example, an enabled cash drawer whose DependencyBindingId equals this printer's Id blocks
  // the unbind until the drawer is unbound first.
  if(c.Role==PeripheralRole.RECEIPT_PRINTER&&await db.TerminalDeviceBindings.AnyAsync(x=>x.TerminalId==c.TerminalId&&x.Role==PeripheralRole.CASH_DRAWER&&x.Enabled&&x.DependencyBindingId==binding.Id,ct))throw new InvalidOperationException("UNBIND_DEPENDENT_CASH_DRAWER_FIRST");
  // Printer returns null for non-printer roles, so only receipt or label printers disable a
  // matching target, if one exists.
  binding.Unbind(c.OperationId,c.Actor.Reference);var printer=Printer(c.Role);if(printer is not null)(await db.PrinterTargets.SingleOrDefaultAsync(x=>x.StoreId==c.StoreId&&x.TerminalId==c.TerminalId&&x.Role==printer,ct))?.Disable();
  db.Add(new DeviceBindingMutation(binding,c.OperationId,DeviceBindingMutationAction.UNBOUND,c.Actor.Reference,"Binding explicitly removed",clock.UtcNow));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
 }
 private async Task SyncPrinterTarget(Tenant tenant,Store store,Terminal terminal,TerminalDeviceBinding binding,CancellationToken ct)
 {var role=Printer(binding.Role);if(role is null)return;var target=await db.PrinterTargets.SingleOrDefaultAsync(x=>x.StoreId==store.Id&&x.TerminalId==terminal.Id&&x.Role==role,ct);var details=$"adapter={binding.AdapterType};profile={binding.Profile};binding={binding.Id}";if(target is null)db.Add(new PrinterTarget(tenant,store,role.Value,binding.LocalIdentifier,terminal,details));else {target.UpdateReference(binding.LocalIdentifier,details);target.Enable();}}
 /// <summary>
 /// A null dependency never matches an Id, so a cash drawer saved without one always throws.
 /// </summary>
 private void ValidateDependency(TerminalDeviceBinding binding,Guid? dependency){if(binding.Role!=PeripheralRole.CASH_DRAWER)return;if(db.TerminalDeviceBindings.SingleOrDefault(x=>x.Id==dependency&&x.TerminalId==binding.TerminalId&&x.Role==PeripheralRole.RECEIPT_PRINTER&&x.Enabled)is null)throw new InvalidOperationException("ACTIVE_RECEIPT_PRINTER_DEPENDENCY_REQUIRED");}
 /// <summary>
 /// Tenants is read with an unfiltered SingleAsync, so it throws unless the context exposes exactly
 /// one tenant.
 /// </summary>
 private async Task<(Tenant tenant,Store store,Terminal terminal)> Context(Guid storeId,Guid terminalId,CancellationToken ct){var tenant=await db.Tenants.SingleAsync(ct);var store=await db.Stores.SingleAsync(x=>x.Id==storeId,ct);var terminal=await db.Terminals.SingleAsync(x=>x.Id==terminalId&&x.StoreId==storeId,ct);return(tenant,store,terminal);}
 private static PrinterRole? Printer(PeripheralRole role)=>role switch{PeripheralRole.RECEIPT_PRINTER=>PrinterRole.RECEIPT_PRINTER,PeripheralRole.LABEL_PRINTER=>PrinterRole.LABEL_PRINTER,_=>null};
 private static DeviceBindingSnapshot Snapshot(TerminalDeviceBinding x)=>new(x.Id,x.TenantId,x.StoreId,x.TerminalId,x.Role,x.AdapterType,x.LocalIdentifier,x.FriendlyName,x.Profile,x.DependencyBindingId,x.Enabled,x.Version);
 private static void Match(TerminalDeviceBinding x,SaveDeviceBindingCommand c){if(x.StoreId!=c.StoreId||x.TerminalId!=c.TerminalId||x.Role!=c.Role||x.LocalIdentifier!=c.LocalIdentifier||x.AdapterType!=c.AdapterType)throw new UnauthorizedAccessException("Device operation replay mismatch.");}
 /// <summary>
 /// An empty tenant id is rejected even if the context's TenantId is also empty.
 /// </summary>
 private void Scope(Guid tenantId){if(tenantId==Guid.Empty||tenantId!=db.TenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
}
