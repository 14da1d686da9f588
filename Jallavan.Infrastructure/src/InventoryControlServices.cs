/*
 * Manages tenant inventory tracking policies, resolves the policy that applies to each product,
 * and provides helpers for changing stock balances. EfInventoryPolicyService sets a policy at
 * tenant, store or product scope inside a serializable transaction and records a mutation keyed by
 * operation id, so repeating a call returns the stored policy instead of writing again.
 * EfInventoryPolicyResolver loads the policies for a store and a set of products and picks the
 * most specific one for each product. InventoryCoordinator locks balance rows in a fixed order and
 * turns each balance change into a movement record.
 */
namespace Jallavan.Infrastructure;
using System.Collections.Generic;
using System;using System.Collections.Generic;using System.Data;using System.Linq;
using System.Threading;using System.Threading.Tasks;
using Jallavan.Application;using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;
/// <summary>Tenant-scoped inventory policy governance.</summary>
public sealed class EfInventoryPolicyService(FoundationDbContext db){
FoundationDbContext context=db;
public async Task<InventoryTrackingPolicy> SetAsync(SetInventoryPolicyCommand c,CancellationToken ct=default){
// The tenant must be non-empty and match the context's tenant, and an empty operation id is
// refused because the operation id is the replay key.
Scope(c.TenantId);if(c.OperationId==Guid.Empty)throw new ArgumentException();
var replay=await context.InventoryPolicyMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
if(replay is not null){
// A replay must match the stored scope, target id and mode; any difference means the id was reused
// for another request, which is refused rather than answered with an unrelated policy.
if(replay.Scope!=c.Scope||replay.StoreId!=(c.Scope==InventoryPolicyScope.STORE?c.ScopeId:default(Guid?))||replay.ProductId!=(c.Scope==InventoryPolicyScope.PRODUCT?c.ScopeId:default(Guid?))||replay.AfterMode!=c.Mode)throw new UnauthorizedAccessException("Inventory policy operation context mismatch.");
return await context.InventoryTrackingPolicies.SingleAsync(x=>x.Id==replay.PolicyId,ct);
}
// Serializable isolation covers the existence check and insert below, so concurrent calls for the
// same target conflict instead of both inserting.
using var tx=await context.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
// Only the id that fits the scope is kept. For example, STORE scope with ScopeId X gives store X
// and product null, and TENANT scope gives null for both.
var store=c.Scope==InventoryPolicyScope.STORE?c.ScopeId:default(Guid?);var product=c.Scope==InventoryPolicyScope.PRODUCT?c.ScopeId:default(Guid?);
if(c.Scope!=InventoryPolicyScope.TENANT&&c.ScopeId is null)throw new ArgumentException("Scope ID is required.");
// A store or product id that this context cannot find is refused with an access error.
if(store is not null&&!await context.Stores.AnyAsync(x=>x.Id==store,ct)||product is not null&&!await context.Products.AnyAsync(x=>x.Id==product,ct))throw new UnauthorizedAccessException("Inventory policy scope does not belong to Tenant.");
// Matching on scope and both ids finds the single policy for a target; SingleOrDefault throws if
// more than one exists.
var existing=await context.InventoryTrackingPolicies.SingleOrDefaultAsync(x=>x.Scope==c.Scope&&x.StoreId==store&&x.ProductId==product,ct);
// Stays null for a new policy, so its mutation records no prior mode.
InventoryTrackingMode? before=null;
if(existing is null){
existing=new InventoryTrackingPolicy(c.TenantId,c.Scope,store,product,c.Mode,c.Actor);
context.Add(existing);
}else{
before=existing.Mode;
if(before==InventoryTrackingMode.NOT_TRACKED&&c.Mode!=InventoryTrackingMode.NOT_TRACKED){
var previouslyTracked=await context.InventoryPolicyMutations.AnyAsync(x=>x.PolicyId==existing.Id&&x.AfterMode!=InventoryTrackingMode.NOT_TRACKED,ct);
var hasBalance=c.Scope==InventoryPolicyScope.TENANT?await context.InventoryBalances.AnyAsync(ct)
:c.Scope==InventoryPolicyScope.STORE?await context.InventoryBalances.AnyAsync(x=>x.StoreId==store,ct)
:await context.InventoryBalances.AnyAsync(x=>x.ProductId==product,ct);
// Leaving NOT_TRACKED is refused if this policy ever recorded a tracked mode or any balance already
// exists in scope. For a tenant scope, any balance row counts.
if(previouslyTracked||hasBalance)throw new InvalidOperationException("INVENTORY_REACTIVATION_REQUIRES_REBASELINE_POLICY");
}
existing.Change(c.Mode,c.Actor);
}
// A mutation is written even when the mode is unchanged, and its OperationId is what the replay
// lookup finds on a repeated call.
context.Add(new InventoryPolicyMutation(existing,before,c.Mode,c.Actor,c.OperationId,c.Evidence));
// Changes are saved before the commit, so nothing persists if either step fails.
await context.SaveChangesAsync(ct);await tx.CommitAsync(ct);return existing;
}
void Scope(Guid tenant){if(tenant==Guid.Empty||context.TenantId!=tenant)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
}
/// <summary>Product → Store → Tenant precedence resolver.</summary>
public sealed class EfInventoryPolicyResolver(FoundationDbContext db){
FoundationDbContext context=db;
public async Task<IReadOnlyDictionary<Guid,EffectiveInventoryPolicy>> ResolveAsync(Guid tenantId,Guid storeId,IEnumerable<Guid> productIds,CancellationToken ct=default){
// Duplicates are removed so that ToDictionary does not throw on a repeated id.
var ids=productIds.Distinct().ToArray();
// One query loads every candidate level. tenantId only selects the tenant policy, while store and
// product policies are matched by id alone.
var policies=await context.InventoryTrackingPolicies.AsNoTracking().Where(x=>(x.Scope==InventoryPolicyScope.TENANT&&x.TenantId==tenantId)||(x.Scope==InventoryPolicyScope.STORE&&x.StoreId==storeId)||(x.Scope==InventoryPolicyScope.PRODUCT&&ids.Contains(x.ProductId!.Value))).ToListAsync(ct);
var store=policies.SingleOrDefault(x=>x.Scope==InventoryPolicyScope.STORE&&x.StoreId==storeId);
var tenant=policies.SingleOrDefault(x=>x.Scope==InventoryPolicyScope.TENANT);
// Product overrides store, which overrides tenant. With no policy at any level, the product
// resolves to NOT_TRACKED with null source fields.
return ids.ToDictionary(id=>id,id=>{var source=policies.SingleOrDefault(x=>x.Scope==InventoryPolicyScope.PRODUCT&&x.ProductId==id)??store??tenant;return new EffectiveInventoryPolicy(id,source?.Mode??InventoryTrackingMode.NOT_TRACKED,source?.Scope,source?.Id,source?.Version);});
}
}
static class InventoryCoordinator{
internal static async Task<Dictionary<Guid,InventoryBalance>> LockAsync(FoundationDbContext db,Guid storeId,IEnumerable<Guid> productIds,CancellationToken ct){
// Rows are locked in ascending product id order, so callers locking overlapping sets take their
// locks in the same order. For example, input {B, A, B} locks A then B. A missing balance row
// throws InventoryNotInitializedException.
var result=new Dictionary<Guid,InventoryBalance>();foreach(var productId in productIds.Distinct().OrderBy(x=>x)){var b=await db.InventoryBalances.FromSqlInterpolated($"SELECT * FROM jallavan.inventory_balances WHERE store_id={storeId} AND product_id={productId} FOR UPDATE").SingleOrDefaultAsync(ct)??throw new InventoryNotInitializedException(productId);result.Add(productId,b);}return result;
}
internal static InventoryMovement Apply(InventoryBalance balance,InventoryMovementType type,InventoryDirection direction,decimal quantity,InventoryOrigin origin,InventorySourceType sourceType,Guid sourceEntityId,Guid sourceTransactionId,Guid operationId,string? sourceReference,string actor,DateTimeOffset occurredAt,Guid originalProductId,Guid? terminalId,string? evidence=null){
// The balance computes the quantities before and after the change, and the movement records both.
var (previous,after)=balance.Apply(direction,quantity);
return new InventoryMovement(balance,type,direction,quantity,true,origin,sourceType,sourceEntityId,sourceTransactionId,operationId,sourceReference,actor,occurredAt,previous,after,originalProductId,terminalId,evidence);
}
internal static InventoryMovement ApplyPhysicalPosSale(InventoryBalance balance,InventoryMovementType type,decimal quantity,InventoryOrigin origin,InventorySourceType sourceType,Guid sourceEntityId,Guid sourceTransactionId,Guid operationId,string? sourceReference,string actor,DateTimeOffset occurredAt,Guid originalProductId,Guid terminalId,string? evidence=null){
// Only sale-out movements from online or offline POS, sourced from a sale line or an exchange new
// line, may take this path; the direction is always OUT.
if(type is not (InventoryMovementType.SALE_OUT or InventoryMovementType.EXCHANGE_SALE_OUT) || origin is not (InventoryOrigin.ONLINE_POS or InventoryOrigin.OFFLINE_POS) || sourceType is not (InventorySourceType.SALE_LINE or InventorySourceType.EXCHANGE_NEW_LINE))throw new InvalidOperationException("Physical POS Sale inventory scope is invalid.");
var (previous,after)=balance.ApplyPhysicalPosSale(quantity);
return new InventoryMovement(balance,type,InventoryDirection.OUT,quantity,true,origin,sourceType,sourceEntityId,sourceTransactionId,operationId,sourceReference,actor,occurredAt,previous,after,originalProductId,terminalId,evidence);
}
/// <summary>
/// Passing true makes the setting local to the current transaction, so it must run inside the
/// transaction that writes the movements.
/// </summary>
internal static Task AuthorizeWrite(FoundationDbContext db,CancellationToken ct)=>db.Database.ExecuteSqlRawAsync("SELECT set_config('jallavan.inventory_write','movement',true)",ct);
}
