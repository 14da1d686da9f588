/*
 * Records a physical count for one lot, or for the unlotted remainder, of a product in a stocktake
 * session. After tenant and target checks, an OperationId already on record replays the stored
 * attempt. Otherwise, in a transaction holding the session row lock, it snapshots the active
 * authority epoch's projection and the store balance version into an accepted attempt, then saves
 * and commits.
 */
using Microsoft.EntityFrameworkCore; using System.Data; using System.Linq.Expressions; using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfLotStocktakeService{private FoundationDbContext db;
 public EfLotStocktakeService(FoundationDbContext db){this.db=db;}
 public async Task<StocktakeLotCountAttempt> SetLotCountAsync(SetStocktakeLotCountCommand c,CancellationToken ct=default){if(c.TenantId==Guid.Empty||db.TenantId!=c.TenantId)throw new UnauthorizedAccessException();
 // Unlotted with a LotId, or not Unlotted without one, is rejected, so exactly one target is
 // named.
 InventoryQuantity.ValidateNonNegative(c.PhysicalQuantity);if(c.Unlotted==c.LotId.HasValue)throw new ArgumentException("Identify either a Lot or UNLOTTED.");
 // A repeated OperationId returns the stored attempt without adding a row, but only when session,
 // lot and quantity match.
 var existing=await db.StocktakeLotCountAttempts.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(existing is not null){if(existing.StocktakeSessionId!=c.SessionId||existing.LotId!=c.LotId||existing.PhysicalQuantity!=c.PhysicalQuantity)throw new UnauthorizedAccessException("Lot count replay mismatch.");return existing;}
 await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
 // FOR UPDATE holds the session row until commit, so counts for the same session run one at a
 // time.
 var session=await db.StocktakeSessions.FromSqlInterpolated($"SELECT * FROM jallavan.stocktake_sessions WHERE id={c.SessionId} FOR UPDATE").SingleAsync(ct);
 var line=await db.StocktakeLines.SingleAsync(x=>x.SessionId==c.SessionId&&x.ProductId==c.ProductId,ct);
 // SingleAsync throws unless exactly one active authority with a current epoch exists.
 var authority=await db.LotAuthorities.SingleAsync(x=>x.StoreId==session.StoreId&&x.ProductId==c.ProductId&&x.State==LotAuthorityState.ACTIVE&&x.CurrentEpochId!=null,ct);
 decimal expected;long sequence,version;
 if(c.Unlotted){var p=await db.UnlottedProjections.AsNoTracking().SingleAsync(x=>x.AuthorityEpochId==authority.CurrentEpochId,ct);expected=p.RemainingQuantity;sequence=p.LedgerSequence;version=p.Version;}
 else{var p=await db.LotProjections.AsNoTracking().SingleAsync(x=>x.AuthorityEpochId==authority.CurrentEpochId&&x.LotId==c.LotId,ct);expected=p.RemainingQuantity;sequence=p.LedgerSequence;version=p.Version;}
 var bal=await db.InventoryBalances.AsNoTracking().SingleAsync(x=>x.StoreId==session.StoreId&&x.ProductId==c.ProductId,ct);
 // The expected quantity, ledger sequence and both versions are stored as read here, beside the
 // counted quantity.
 var attempt=new StocktakeLotCountAttempt(c.TenantId,c.SessionId,line.Id,authority.CurrentEpochId!.Value,c.Unlotted?LotEffectTarget.UNLOTTED:LotEffectTarget.LOT,c.LotId,c.PhysicalQuantity,expected,sequence,version,bal.Version,c.OperationId,c.Actor,c.Method,c.CountedAt,c.Note);attempt.Accept();db.Add(attempt);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return attempt;}
}
