/*
 * Sets and acknowledges per-store, per-product reorder participation, with replay keyed on the
 * operation id. Both public methods check the tenant and manager role first. They then fingerprint
 * the request and return the stored result when the operation id was already recorded. Otherwise
 * they write inside a serializable transaction, after confirming that the store and product both
 * resolve through the context. The optional failure injector fires after SaveChanges but before
 * commit.
 */
using System.Security.Cryptography;
using System.Data;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application; using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfReorderParticipationService(FoundationDbContext db, IClock clock, IReorderFailureInjector? failures = null) : IReorderParticipationService {
 public async Task<ReorderParticipation> SetAsync(SetReorderParticipationCommand c,CancellationToken ct=default){
  Scope(c.TenantId);ReorderAuthorization.RequireManager(c.Actor);if(c.OperationId==Guid.Empty)throw new ArgumentException();
  // The fingerprint joins the context fields with pipes, so an eligible request hashes the string
  // ending "|True". A replayed id with any different field fails Match instead of returning the
  // earlier row.
  var fp=Hash($"{c.TenantId}|{c.StoreId}|{c.ProductId}|{c.Eligible}");var replay=await db.ReorderParticipationMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(replay is not null){Match(replay.ContextFingerprint,fp);return await db.ReorderParticipations.AsNoTracking().SingleAsync(x=>x.Id==replay.ParticipationId,ct);}
  await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  await EnsureScope(c.StoreId,c.ProductId,ct);var row=await db.ReorderParticipations.SingleOrDefaultAsync(x=>x.StoreId==c.StoreId&&x.ProductId==c.ProductId,ct);ReorderParticipationAction action;
  // With no row yet, a caller sending an expected version is treated as stale. The first write for
  // a pair is recorded as ENABLED or EXCLUDED.
  if(row is null){ if(c.ExpectedVersion is not null)throw new DbUpdateConcurrencyException();row=new ReorderParticipation(c.TenantId,c.StoreId,c.ProductId,c.Eligible,c.OperationId,c.Actor.Reference,clock.UtcNow);db.Add(row);action=c.Eligible?ReorderParticipationAction.ENABLED:ReorderParticipationAction.EXCLUDED;}
  else { if(c.ExpectedVersion is not {} v||row.Version!=v)throw new DbUpdateConcurrencyException("Stale Reorder Participation version.");action=c.Eligible?ReorderParticipationAction.RE_ENABLED:ReorderParticipationAction.EXCLUDED;row.Set(c.Eligible,c.OperationId,c.Actor.Reference,clock.UtcNow);}
  // Each accepted call adds one mutation row carrying the action, actor, reason and fingerprint,
  // which later replays look up.
  db.Add(new ReorderParticipationMutation(row,c.OperationId,action,c.Actor.Reference,c.Actor.Role,c.Reason,fp,clock.UtcNow));
  // If the injector throws here, the transaction is disposed without a commit, so the saved
  // changes roll back.
  await db.SaveChangesAsync(ct);if(failures!=null)await failures.HitAsync(ReorderFailurePoint.AFTER_PARTICIPATION_WRITE,ct);
  await tx.CommitAsync(ct);
  return row;
 }
 /// <summary>
 /// The waiting period must be above zero and at most 90 days. Two days gives a fingerprint
 /// component of 172800 and an expiry of now plus two days. Acknowledging requires an existing
 /// eligible participation row for the pair.
 /// </summary>
 public async Task<ReorderAcknowledgement> AcknowledgeAsync(AcknowledgeReorderCommand c,CancellationToken ct=default){Scope(c.TenantId);ReorderAuthorization.RequireManager(c.Actor);if(c.OperationId==Guid.Empty||c.WaitingPeriod<=TimeSpan.Zero||c.WaitingPeriod>TimeSpan.FromDays(90))throw new ArgumentException();var fp=Hash($"{c.TenantId}|{c.StoreId}|{c.ProductId}|{c.AdvisoryId}|{c.RecommendedQuantity}|{c.WaitingPeriod.TotalSeconds}");var old=await db.ReorderAcknowledgements.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(old is not null){Match(old.ContextFingerprint,fp);return old;}await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);await EnsureScope(c.StoreId,c.ProductId,ct);if(!await db.ReorderParticipations.AnyAsync(x=>x.StoreId==c.StoreId&&x.ProductId==c.ProductId&&x.Eligible,ct))throw new InvalidOperationException("Product is outside explicit Reorder Scope.");var row=new ReorderAcknowledgement(c.TenantId,c.StoreId,c.ProductId,c.AdvisoryId,c.RecommendedQuantity,c.OperationId,c.Actor.Reference,c.Actor.Role,fp,clock.UtcNow,clock.UtcNow+c.WaitingPeriod);db.Add(row);await db.SaveChangesAsync(ct);if(failures!=null)await failures.HitAsync(ReorderFailurePoint.AFTER_ACKNOWLEDGEMENT_WRITE,ct);await tx.CommitAsync(ct);return row;}
 private async Task EnsureScope(Guid storeId,Guid productId,CancellationToken ct){if(!await db.Stores.AnyAsync(x=>x.Id==storeId,ct)||!await db.Products.AnyAsync(x=>x.Id==productId,ct))throw new UnauthorizedAccessException("Reorder scope does not belong to Tenant.");}
 /// <summary>
 /// Scope rejects an empty tenant and any tenant other than the context's, unless the context
 /// tenant is empty. Hash yields uppercase hex SHA-256 of the UTF-8 text.
 /// </summary>
 private void Scope(Guid tenantId){if(tenantId==Guid.Empty||(db.TenantId!=Guid.Empty&&db.TenantId!=tenantId))throw new UnauthorizedAccessException();} private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))); private static void Match(string expected,string actual){if(!StringComparer.Ordinal.Equals(expected,actual))throw new InvalidOperationException("Operation id was reused with different reorder context.");}
}
