/*
 * Creates or updates a lot policy for one tenant scope, optional store and optional product, and
 * records each change as an audit mutation keyed by operation id. A repeated operation id returns
 * the stored policy instead of writing again, but only if the request fingerprint matches. New
 * writes run inside one serializable transaction: the policy and its mutation are saved first,
 * then lot authority rows are synced from the resolved effective policy, and the commit covers
 * both saves.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// The fingerprint hashes the whole serialized command, so a replay that reuses an operation id
/// with any differing serialized field is rejected rather than given the earlier policy.
/// </summary>
public sealed class EfLotPolicyService{FoundationDbContext _db;IClock _clock;public EfLotPolicyService(FoundationDbContext db,IClock clock){_db=db;_clock=clock;}public async Task<LotPolicy> ConfigureAsync(ConfigureLotPolicyCommand c,CancellationToken ct=default){Scope(c.TenantId);LotAuthorization.RequireManager(c.Actor);c.Values.Validate();var f=Hash(c);var prior=await _db.LotPolicyMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(prior!=null){if(prior.ContextFingerprint!=f)throw new UnauthorizedAccessException("Policy replay context mismatch.");return await _db.LotPolicies.SingleAsync(x=>x.Id==prior.PolicyId,ct);}await using var tx=await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
 if(c.StoreId!=null&&!await _db.Stores.AnyAsync(x=>x.Id==c.StoreId,ct)||(c.ProductId!=null&&!await _db.Products.AnyAsync(x=>x.Id==c.ProductId,ct)))throw new UnauthorizedAccessException("Lot Policy scope mismatch.");
 // The prior values are captured as JSON before any change, and a first write records the literal
 // text null as its before state.
 var row=await _db.LotPolicies.SingleOrDefaultAsync(x=>x.Scope==c.Scope&&x.StoreId==c.StoreId&&x.ProductId==c.ProductId,ct);string before=row==null?"null":JsonSerializer.Serialize(row.Values);LotPolicyMutationAction a=row==null?LotPolicyMutationAction.CREATED:LotPolicyMutationAction.UPDATED;
 // Creating requires no expected version, and updating requires the caller's version to equal the
 // stored one; otherwise a concurrency exception leaves the transaction uncommitted.
 if(row==null){if(c.ExpectedVersion!=null)throw new DbUpdateConcurrencyException();row=new LotPolicy(c.TenantId,c.Scope,c.StoreId,c.ProductId,c.Values,c.OperationId,c.Actor.Reference,_clock.UtcNow);_db.Add(row);}else{if(c.ExpectedVersion!=row.Version)throw new DbUpdateConcurrencyException();row.Update(c.Values,c.OperationId,c.Actor.Reference,_clock.UtcNow);}
 // The after snapshot is taken once the row holds the new values, and this first save lets the
 // resolver below read the new policy inside the same transaction.
 _db.Add(new LotPolicyMutation(row,c.OperationId,a,c.Actor.Reference,c.Actor.Role,c.Reason,f,before,JsonSerializer.Serialize(row.Values),_clock.UtcNow));await _db.SaveChangesAsync(ct);
 // Lot tracking is synced whenever a product is given: in the one given store, or in every store
 // when no store is given. An untracked effective mode deactivates an existing
 // authority row, and any other mode creates or reactivates one.
 if(c.ProductId!=null){Guid[] stores=c.StoreId!=null?[c.StoreId.Value]:await _db.Stores.Select(x=>x.Id).ToArrayAsync(ct);foreach(var store in stores){var map=await new EfLotPolicyResolver(_db).ResolveAsync(c.TenantId,store,[c.ProductId!.Value],ct);var effective=map[c.ProductId.Value];var authority=await _db.LotAuthorities.SingleOrDefaultAsync(x=>x.StoreId==store&&x.ProductId==c.ProductId,ct);if(effective.TrackingMode==LotTrackingMode.NOT_USED)authority?.Mark(LotAuthorityState.NOT_MANAGED);else if(authority==null)_db.LotAuthorities.Add(new LotAuthority(c.TenantId,store,c.ProductId.Value,LotAuthorityState.ACTIVE));else if(authority.State==LotAuthorityState.NOT_MANAGED)authority.Mark(LotAuthorityState.ACTIVE);}}await _db.SaveChangesAsync(ct);
 // An exception during the authority sync leaves both saves uncommitted.
 await tx.CommitAsync(ct);return row;}
 /// <summary>
 /// Uppercase hex SHA-256 of the UTF-8 JSON, so equal fingerprints need the same serialized
 /// property values and order.
 /// </summary>
 static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(x))));
 /// <summary>
 /// Rejects an empty tenant id and any tenant other than the one the context is bound to.
 /// </summary>
 void Scope(Guid id){if(id==Guid.Empty||_db.TenantId!=id)throw new UnauthorizedAccessException();}
}
