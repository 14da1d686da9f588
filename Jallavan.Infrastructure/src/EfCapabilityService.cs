/*
 * Manages per-tenant capability entitlements, tenant feature settings and store overrides, and
 * computes whether each capability is in effect for a tenant, an optional store and an instant.
 * Each write method checks tenant scope and actor role, then looks for an earlier mutation with
 * the same OperationId and returns the stored row when its fingerprint matches. Otherwise it opens
 * a serializable transaction, saves the current row, calls the optional failure injector, then
 * adds a mutation record and commits. Reads go through ResolveAll, which loads entitlement, tenant
 * setting and store override rows into dictionaries and resolves each key recursively through its
 * dependencies.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Data;
using Microsoft.EntityFrameworkCore; using Microsoft.EntityFrameworkCore.Storage; using Jallavan.Application; using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfCapabilityService:IEffectiveFeatureService{
 /// <summary>
 /// The catalog is the source of known capability keys for both writes and resolution; when no
 /// registry is passed the constructor falls back to CodeDefinedCapabilityRegistry, and a null
 /// failure injector makes Hit a no-op.
 /// </summary>
 FoundationDbContext db;IClock clock;readonly ICapabilityRegistry catalog;ICapabilityFailureInjector? failures;
 public EfCapabilityService(FoundationDbContext db,IClock clock,ICapabilityRegistry? registry=null,ICapabilityFailureInjector? failures=null)
 {this.db=db;this.clock=clock;this.failures=failures;catalog=registry??new CodeDefinedCapabilityRegistry();}
 /// <summary>
 /// Creates an entitlement only for ENTITLEMENT_REQUIRED capabilities and only when no entitlement
 /// row for the key exists yet; a retry with the same OperationId and identical command returns the
 /// entitlement named by the earlier mutation, while the same OperationId with different content
 /// throws UnauthorizedAccessException.
 /// </summary>
 public async Task<TenantCapabilityEntitlement> GrantAsync(GrantCapabilityEntitlementCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);CapabilityAuthorization.PlatformAdmin(c.Actor);var cap=Known(c.CapabilityKey);
  if(cap.AccessModel!=CapabilityAccessModel.ENTITLEMENT_REQUIRED)throw new InvalidOperationException("ENTITLEMENT_NOT_REQUIRED");
  // The fingerprint covers the whole serialized command, so a change in any serialized field, not
  // just the key, counts as a different request on replay.
  ValidateDates(c.ValidFromUtc,c.ValidUntilUtc);var fp=Hash(c);
  var replay=await db.TenantCapabilityEntitlementMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
  if(replay is not null)return await ReplayEntitlement(replay,fp,ct);
  // Saving the entitlement, the failure hook and the mutation record share one transaction; if Hit
  // throws, the transaction is disposed uncommitted and neither row is kept.
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  if(!await db.Tenants.AnyAsync(x=>x.Id==c.TenantId,ct))throw new UnauthorizedAccessException("Unknown Tenant.");
  if(await db.TenantCapabilityEntitlements.AnyAsync(x=>x.CapabilityKey==cap.Key,ct))throw new InvalidOperationException("ENTITLEMENT_ALREADY_EXISTS");
  var e=new TenantCapabilityEntitlement(c.TenantId,cap.Key,c.Source,c.ValidFromUtc,c.ValidUntilUtc,c.OperationId,c.Actor.Type,c.Actor.Reference,c.Reason);
  db.Add(e);await db.SaveChangesAsync(ct);await Hit(CapabilityFailurePoint.AFTER_ENTITLEMENT_CURRENT,ct);
  db.Add(new TenantCapabilityEntitlementMutation(e,CapabilityEntitlementMutationType.GRANTED,null,e.Lifecycle,null,null,e.ValidFromUtc,e.ValidUntilUtc,c.OperationId,c.Actor.Type,c.Actor.Reference,c.Reason,fp,clock.UtcNow));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return e;
 }
 /// <summary>
 /// Changes the lifecycle and validity dates of the existing entitlement, which is locked with FOR
 /// UPDATE; SingleAsync throws when no entitlement exists for the key, and a caller whose
 /// ExpectedVersion differs from the stored Version gets DbUpdateConcurrencyException.
 /// </summary>
 public async Task<TenantCapabilityEntitlement> ChangeEntitlementAsync(ChangeCapabilityEntitlementCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);CapabilityAuthorization.PlatformAdmin(c.Actor);Known(c.CapabilityKey);ValidateDates(c.ValidFromUtc,c.ValidUntilUtc);var fp=Hash(c);
  var replay=await db.TenantCapabilityEntitlementMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
  if(replay is not null)return await ReplayEntitlement(replay,fp,ct);
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var e=await db.TenantCapabilityEntitlements.FromSqlInterpolated($"SELECT * FROM jallavan.tenant_capability_entitlements WHERE capability_key={c.CapabilityKey} FOR UPDATE").SingleAsync(ct);
  if(e.Version!=c.ExpectedVersion)throw new DbUpdateConcurrencyException();
  // Old values are captured before Change mutates the tracked entity, so the mutation record can
  // hold both the before and the after state.
  var before=e.Lifecycle;var beforeFrom=e.ValidFromUtc;var beforeUntil=e.ValidUntilUtc;
  e.Change(c.Lifecycle,c.ValidFromUtc,c.ValidUntilUtc,c.OperationId,c.Actor.Type,c.Actor.Reference,c.Reason);
  await db.SaveChangesAsync(ct);await Hit(CapabilityFailurePoint.AFTER_ENTITLEMENT_CURRENT,ct);
  // SUSPENDED and ENDED get their own mutation types; any other lifecycle is recorded as
  // REACTIVATED.
  var type=c.Lifecycle==CapabilityEntitlementLifecycle.SUSPENDED?CapabilityEntitlementMutationType.SUSPENDED:c.Lifecycle==CapabilityEntitlementLifecycle.ENDED?CapabilityEntitlementMutationType.ENDED:CapabilityEntitlementMutationType.REACTIVATED;
  db.Add(new TenantCapabilityEntitlementMutation(e,type,before,e.Lifecycle,beforeFrom,beforeUntil,e.ValidFromUtc,e.ValidUntilUtc,c.OperationId,c.Actor.Type,c.Actor.Reference,c.Reason,fp,clock.UtcNow));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return e;
 }
 /// <summary>
 /// Enabling requires a valid entitlement for ENTITLEMENT_REQUIRED capabilities and every
 /// dependency enabled at tenant level at the current clock time; DISABLED is refused only for
 /// REQUIRED_CORE, and DEFAULT passes without these checks.
 /// </summary>
 public async Task<TenantFeatureConfiguration> SetTenantAsync(SetTenantFeatureStateCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);CapabilityAuthorization.TenantAdmin(c.Actor);var cap=Known(c.CapabilityKey);
  if(cap.AccessModel==CapabilityAccessModel.REQUIRED_CORE&&c.DesiredState==CapabilityDesiredState.DISABLED)throw new InvalidOperationException("REQUIRED_CORE_CANNOT_BE_DISABLED");
  if(c.DesiredState==CapabilityDesiredState.ENABLED)
  {if(cap.AccessModel==CapabilityAccessModel.ENTITLEMENT_REQUIRED&&EntitlementReason(await CurrentEntitlement(cap.Key,ct),clock.UtcNow)!=null)throw new InvalidOperationException("CAPABILITY_NOT_ENTITLED");
   foreach(var dep in cap.Dependencies)if(!(await ResolveAsync(c.TenantId,null,dep,clock.UtcNow,ct)).Enabled)throw new InvalidOperationException("DEPENDENCY_DISABLED:"+dep);}
  var fp=Hash(c);
  // Tenant and store commands share one mutation table, so ReplayTenant also rejects an
  // OperationId first used for a store override.
  var replay=await db.FeatureConfigurationMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
  if(replay is not null)return await ReplayTenant(replay,fp,ct);
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var current=await db.TenantFeatureConfigurations.FromSqlInterpolated($"SELECT * FROM jallavan.tenant_feature_configurations WHERE capability_key={cap.Key} FOR UPDATE").SingleOrDefaultAsync(ct);
  // DEFAULT is recorded as the before state when no tenant row exists yet.
  var before=current?.DesiredState??CapabilityDesiredState.DEFAULT;
  // With no row yet, a non-null ExpectedVersion means the caller expected a row that is not there
  // and is treated as a conflict; with a row, ExpectedVersion must equal Version, so a caller
  // holding version 3 fails once the row is at 4.
  if(current is null){if(c.ExpectedVersion!=null)throw new DbUpdateConcurrencyException();current=new TenantFeatureConfiguration(c.TenantId,cap.Key,c.DesiredState,c.OperationId,c.Actor.Reference,c.Reason);db.Add(current);}
  else {if(current.Version!=c.ExpectedVersion)throw new DbUpdateConcurrencyException();current.Set(c.DesiredState,c.OperationId,c.Actor.Reference,c.Reason);}
  await db.SaveChangesAsync(ct);await Hit(CapabilityFailurePoint.AFTER_TENANT_CONFIGURATION_CURRENT,ct);
  var op=c.DesiredState==CapabilityDesiredState.ENABLED?CapabilityConfigurationMutationType.ENABLED:c.DesiredState==CapabilityDesiredState.DISABLED?CapabilityConfigurationMutationType.DISABLED:CapabilityConfigurationMutationType.RESET_TO_DEFAULT;
  db.Add(new FeatureConfigurationMutation(c.TenantId,null,cap.Key,CapabilityConfigurationScope.TENANT,op,before.ToString(),c.DesiredState.ToString(),c.Actor.Reference,c.Actor.Role,c.OperationId,c.Reason,fp,clock.UtcNow));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return current;
 }
 /// <summary>
 /// Store overrides are allowed only for TENANT_AND_STORE capabilities; the store must exist inside
 /// the transaction, and an absent override is recorded as INHERIT in the mutation's before state.
 /// </summary>
 public async Task<StoreFeatureOverride> SetStoreAsync(SetStoreFeatureOverrideCommand c,CancellationToken ct=default)
 {Scope(c.TenantId);CapabilityAuthorization.TenantAdmin(c.Actor);var cap=Known(c.CapabilityKey);if(cap.Scope!=CapabilityScope.TENANT_AND_STORE)throw new InvalidOperationException("STORE_OVERRIDE_NOT_SUPPORTED");
  if(cap.AccessModel==CapabilityAccessModel.REQUIRED_CORE&&c.OverrideState==StoreCapabilityOverrideState.DISABLED)throw new InvalidOperationException("REQUIRED_CORE_CANNOT_BE_DISABLED");
  var fp=Hash(c);
  var replay=await db.FeatureConfigurationMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
  if(replay is not null)return await ReplayStore(replay,fp,ct);
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  if(!await db.Stores.AnyAsync(x=>x.Id==c.StoreId,ct))throw new UnauthorizedAccessException("Store scope mismatch.");
  var current=await db.StoreFeatureOverrides.FromSqlInterpolated($"SELECT * FROM jallavan.store_feature_overrides WHERE store_id={c.StoreId} AND capability_key={cap.Key} FOR UPDATE").SingleOrDefaultAsync(ct);
  var before=current?.OverrideState??StoreCapabilityOverrideState.INHERIT;
  if(current is null){if(c.ExpectedVersion!=null)throw new DbUpdateConcurrencyException();current=new StoreFeatureOverride(c.TenantId,c.StoreId,cap.Key,c.OverrideState,c.OperationId,c.Actor.Reference,c.Reason);db.Add(current);}
  else {if(current.Version!=c.ExpectedVersion)throw new DbUpdateConcurrencyException();current.Set(c.OverrideState,c.OperationId,c.Actor.Reference,c.Reason);}
  await db.SaveChangesAsync(ct);await Hit(CapabilityFailurePoint.AFTER_STORE_OVERRIDE_CURRENT,ct);
  var op=c.OverrideState==StoreCapabilityOverrideState.ENABLED?CapabilityConfigurationMutationType.STORE_OVERRIDE_ENABLED:c.OverrideState==StoreCapabilityOverrideState.DISABLED?CapabilityConfigurationMutationType.STORE_OVERRIDE_DISABLED:CapabilityConfigurationMutationType.STORE_OVERRIDE_RESET;
  db.Add(new FeatureConfigurationMutation(c.TenantId,c.StoreId,cap.Key,CapabilityConfigurationScope.STORE,op,before.ToString(),c.OverrideState.ToString(),c.Actor.Reference,c.Actor.Role,c.OperationId,c.Reason,fp,clock.UtcNow));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return current;
 }
 /// <summary>
 /// An unregistered key yields a disabled state with reason UNSUPPORTED_BY_PLATFORM_VERSION rather
 /// than an exception.
 /// </summary>
 public async Task<EffectiveFeatureState> ResolveAsync(Guid tenantId,Guid? storeId,string capabilityKey,DateTimeOffset at,CancellationToken ct=default)=>(await ResolveAll(tenantId,storeId,at,[capabilityKey],ct)).Single();
 /// <summary>
 /// Resolves every catalog key and stamps the catalog version and hash; the final flag is true only
 /// when all three listed capabilities are disabled, and Single throws if any of them is absent
 /// from the catalog.
 /// </summary>
 public async Task<EffectiveFeatureSnapshot> SnapshotAsync(Guid tenantId,Guid? storeId,DateTimeOffset at,CancellationToken ct=default)
 {var all=await ResolveAll(tenantId,storeId,at,catalog.All.Select(x=>x.Key),ct);return new EffectiveFeatureSnapshot(tenantId,storeId,catalog.Version,catalog.Hash,all,new[]{"SHIFT_MANAGEMENT","CASH_MANAGEMENT_ADVANCED","MANAGER_APPROVAL_ADVANCED"}.All(k=>!all.Single(x=>x.CapabilityKey==k).Enabled));}
 public async Task RequireEnabledAsync(Guid tenantId,Guid? storeId,string capabilityKey,DateTimeOffset at,CancellationToken ct=default){var s=await ResolveAsync(tenantId,storeId,capabilityKey,at,ct);if(!s.Enabled)throw new FeatureUnavailableException(s);}
 /// <summary>
 /// Lists every catalog capability with whatever rows exist: a missing entitlement leaves its
 /// fields and version null, a missing tenant row reads as DEFAULT, and a missing or unrequested
 /// store override reads as INHERIT.
 /// </summary>
 public async Task<IReadOnlyList<CapabilityAdminSummary>> AdminSummaryAsync(Guid tenantId,Guid? storeId,TenantFeatureActor actor,CancellationToken ct=default)
 {Scope(tenantId);CapabilityAuthorization.TenantAdmin(actor);var ent=await db.TenantCapabilityEntitlements.AsNoTracking().ToDictionaryAsync(x=>x.CapabilityKey,ct);var cfg=await db.TenantFeatureConfigurations.AsNoTracking().ToDictionaryAsync(x=>x.CapabilityKey,ct);
  var store=storeId is null?new Dictionary<string,StoreFeatureOverride>():await db.StoreFeatureOverrides.AsNoTracking().Where(x=>x.StoreId==storeId).ToDictionaryAsync(x=>x.CapabilityKey,ct);
  return catalog.All.Select(x=>{ent.TryGetValue(x.Key,out var e);cfg.TryGetValue(x.Key,out var t);store.TryGetValue(x.Key,out var o);return new CapabilityAdminSummary(x.Key,x.AccessModel,x.Scope,e?.Source,e?.Lifecycle,e?.ValidFromUtc,e?.ValidUntilUtc,t?.DesiredState??CapabilityDesiredState.DEFAULT,o?.OverrideState??StoreCapabilityOverrideState.INHERIT,e?.Version,t?.Version,o?.Version);}).ToArray();}
 /// <summary>
 /// Loads the visible entitlement and tenant rows plus the given store's overrides once, then
 /// resolves keys through a memo so shared dependencies are evaluated once per call; an unknown
 /// store id throws before any state is computed.
 /// </summary>
 async Task<IReadOnlyList<EffectiveFeatureState>> ResolveAll(Guid tenantId,Guid? storeId,DateTimeOffset at,IEnumerable<string> requested,CancellationToken ct)
 {Scope(tenantId);at=at.ToUniversalTime();if(storeId!=null&&!await db.Stores.AsNoTracking().AnyAsync(x=>x.Id==storeId,ct))throw new UnauthorizedAccessException("Store scope mismatch.");
  var ent=await db.TenantCapabilityEntitlements.AsNoTracking().ToDictionaryAsync(x=>x.CapabilityKey,ct);
  var tenant=await db.TenantFeatureConfigurations.AsNoTracking().ToDictionaryAsync(x=>x.CapabilityKey,ct);
  var stores=storeId is null?new Dictionary<string,StoreFeatureOverride>():await db.StoreFeatureOverrides.AsNoTracking().Where(x=>x.StoreId==storeId).ToDictionaryAsync(x=>x.CapabilityKey,ct);
  var memo=new Dictionary<string,EffectiveFeatureState>(StringComparer.Ordinal);
  // R checks in a fixed order: unknown key, REQUIRED_CORE always on, entitlement, tenant setting,
  // store disable, then dependencies, and the first failing step sets the reason. path holds the
  // keys entered in the current resolution, so meeting one again before it is memoized means the
  // registry has a dependency loop.
  EffectiveFeatureState R(string key,HashSet<string> path){if(memo.TryGetValue(key,out var cached))return cached;var cap=catalog.Find(key);if(cap is null)return memo[key]=new EffectiveFeatureState(key,false,EffectiveFeatureReason.UNSUPPORTED_BY_PLATFORM_VERSION,null,null,null,null,null,null,"NONE");if(!path.Add(key))throw new InvalidOperationException("Registry cycle.");
   ent.TryGetValue(key,out var entitlement);tenant.TryGetValue(key,out var config);stores.TryGetValue(key,out var over);
   EffectiveFeatureState Final(bool enabled,EffectiveFeatureReason reason,string? dependency=null)=>new(key,enabled,reason,cap.AccessModel,cap.Scope,dependency,entitlement?.Version,config?.Version,over?.Version,cap.StartupWorkflow);
   if(cap.AccessModel==CapabilityAccessModel.REQUIRED_CORE)return memo[key]=Final(true,EffectiveFeatureReason.ENABLED_REQUIRED_CORE);
   if(cap.AccessModel==CapabilityAccessModel.ENTITLEMENT_REQUIRED){var r=EntitlementReason(entitlement,at);if(r!=null)return memo[key]=Final(false,r.Value);}
   // A missing tenant row or a DEFAULT state falls back to the capability's DefaultEnabled.
   if(!(config?.DesiredState switch{CapabilityDesiredState.ENABLED=>true,CapabilityDesiredState.DISABLED=>false,_=>cap.DefaultEnabled}))return memo[key]=Final(false,EffectiveFeatureReason.DISABLED_BY_TENANT);
   // Only DISABLED changes the result here; ENABLED cannot turn on a capability that
   // the tenant setting has left off.
   if(over?.OverrideState==StoreCapabilityOverrideState.DISABLED)return memo[key]=Final(false,EffectiveFeatureReason.DISABLED_BY_STORE);
   // The first disabled dependency decides the result and is reported as the dependency; if A
   // depends on B and C and B is off, A is disabled with dependency B and C is not checked.
   foreach(var d in cap.Dependencies){if(!R(d,path).Enabled)return memo[key]=Final(false,EffectiveFeatureReason.DEPENDENCY_DISABLED,d);}return memo[key]=Final(true,EffectiveFeatureReason.ENABLED);}
  // Each requested key starts with a fresh path, while memo is shared across all of them.
  foreach(var k in requested)R(k,new HashSet<string>());
  return requested.Select(x=>memo[x]).ToArray();}
 /// <summary>
 /// Returns null when the entitlement allows use at the given instant, with lifecycle checked
 /// before dates. The window is half-open: with ValidFromUtc 09:00 and ValidUntilUtc 17:00, 08:59
 /// gives NOT_YET_EFFECTIVE, 09:00 passes and 17:00 gives ENTITLEMENT_EXPIRED.
 /// </summary>
 static EffectiveFeatureReason? EntitlementReason(TenantCapabilityEntitlement? e,DateTimeOffset at){if(e is null)return EffectiveFeatureReason.NOT_ENTITLED;if(e.Lifecycle==CapabilityEntitlementLifecycle.SUSPENDED)return EffectiveFeatureReason.ENTITLEMENT_SUSPENDED;if(e.Lifecycle==CapabilityEntitlementLifecycle.ENDED)return EffectiveFeatureReason.ENTITLEMENT_ENDED;if(e.ValidFromUtc is {} f&&at<f)return EffectiveFeatureReason.NOT_YET_EFFECTIVE;if(e.ValidUntilUtc is {} u&&at>=u)return EffectiveFeatureReason.ENTITLEMENT_EXPIRED;return null;}
 /// <summary>
 /// Throws instead of returning null, so in SetTenantAsync a missing entitlement surfaces as
 /// CAPABILITY_NOT_ENTITLED before EntitlementReason runs.
 /// </summary>
 async Task<TenantCapabilityEntitlement> CurrentEntitlement(string key,CancellationToken ct)=>await db.TenantCapabilityEntitlements.AsNoTracking().SingleOrDefaultAsync(x=>x.CapabilityKey==key,ct)??throw new InvalidOperationException("CAPABILITY_NOT_ENTITLED");
 /// <summary>
 /// The returned entitlement is the current row, which may have been changed by later operations
 /// since the replayed one.
 /// </summary>
 async Task<TenantCapabilityEntitlement> ReplayEntitlement(TenantCapabilityEntitlementMutation m,string fp,CancellationToken ct)=>m.ContextFingerprint!=fp?throw new UnauthorizedAccessException("Entitlement replay context mismatch."):await db.TenantCapabilityEntitlements.AsNoTracking().SingleAsync(x=>x.Id==m.EntitlementId,ct);
 async Task<TenantFeatureConfiguration> ReplayTenant(FeatureConfigurationMutation m,string fp,CancellationToken ct)=>(m.ContextFingerprint!=fp||m.Scope!=CapabilityConfigurationScope.TENANT)?throw new UnauthorizedAccessException("Configuration replay mismatch."):await db.TenantFeatureConfigurations.AsNoTracking().SingleAsync(x=>x.CapabilityKey==m.CapabilityKey,ct);
 async Task<StoreFeatureOverride> ReplayStore(FeatureConfigurationMutation m,string fp,CancellationToken ct)=>(m.ContextFingerprint!=fp||m.Scope!=CapabilityConfigurationScope.STORE||m.StoreId==null)?throw new UnauthorizedAccessException("Store override replay mismatch."):await db.StoreFeatureOverrides.AsNoTracking().SingleAsync(x=>x.StoreId==m.StoreId&&x.CapabilityKey==m.CapabilityKey,ct);
 /// <summary>
 /// Unlike ResolveAsync, write commands treat an unknown key as an error.
 /// </summary>
 PlatformCapability Known(string key){CapabilityKeyRules.Required(key);return catalog.Find(key)??throw new InvalidOperationException("UNSUPPORTED_BY_PLATFORM_VERSION");}
 /// <summary>
 /// Checks only when both bounds are present; equal bounds are rejected, e.g. both at 09:00.
 /// </summary>
 static void ValidateDates(DateTimeOffset? from,DateTimeOffset? until){if(until is {} u&&from is {} f&&u<=f)throw new ArgumentException("valid_until must be after valid_from.");}
 /// <summary>
 /// Fingerprint is the uppercase hex SHA-256 of the object's UTF-8 JSON form, compared against
 /// ContextFingerprint on replay.
 /// </summary>
 static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
 Task Hit(CapabilityFailurePoint p,CancellationToken ct)=>failures?.HitAsync(p,ct)??Task.CompletedTask;
 /// <summary>
 /// Every public operation runs this first; Guid.Empty or any id other than the context's TenantId
 /// is refused.
 /// </summary>
 void Scope(Guid tenantId){if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
}
