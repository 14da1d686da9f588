/*
 * Runs a store stocktake through EF Core: a session is created with one line per countable
 * product, counts are recorded against those lines, and the session is then reviewed, committed as
 * inventory adjustments, or cancelled. The create, count, commit and cancel paths first check the
 * tenant against the context, then look up their operation id and return the earlier result on a
 * replay. Otherwise they work inside a read-committed transaction that locks session and line rows
 * with FOR UPDATE. A count attempt snapshots the balance's quantity, version, ledger sequence and
 * epoch. Commit replays the ledger from that snapshot before it writes any variance.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
/// <summary>
/// When no failure injector is passed, Hit returns a completed task, so the failure points do
/// nothing.
/// </summary>
public sealed class EfStocktakeService(FoundationDbContext db,IClock clock,IInventoryCorrectionFailureInjector? failures=null)
{private FoundationDbContext _db=db;private IClock _clock=clock;private IInventoryCorrectionFailureInjector? _failures=failures;public async Task<StocktakeSession> CreateAsync(CreateStocktakeCommand c,CancellationToken ct=default)
{Scope(c.TenantId);var replay=await _db.StocktakeSessions.AsNoTracking().SingleOrDefaultAsync(x=>x.CreateOperationId==c.OperationId,ct);if(replay is not null)return replay;
// Both lookups use SingleAsync, so an unknown tenant or store id throws. The replay check runs
// first, so a repeated operation returns its stored session even if the store has since become
// inactive.
var tenant=await _db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct);var store=await _db.Stores.SingleAsync(x=>x.Id==c.StoreId,ct);if(store.TenantId!=c.TenantId||store.Status!=RecordStatus.ACTIVE)throw new InvalidOperationException("Store is not active for tenant.");
using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);try
{var balanceIds=await _db.InventoryBalances.AsNoTracking().Where(x=>x.StoreId==c.StoreId).Select(x=>x.ProductId).ToArrayAsync(ct);var modes=await new EfInventoryPolicyResolver(_db).ResolveAsync(c.TenantId,c.StoreId,balanceIds,ct);
// Only products whose balance exists in this store and whose tracking mode is not NOT_TRACKED can be
// counted. They are sorted so lines are created in a stable order.
var eligible=balanceIds.Where(x=>modes[x].Mode!=InventoryTrackingMode.NOT_TRACKED).OrderBy(x=>x).ToArray();
// Explicitly listed products must all be trackable, otherwise the request fails. An empty
// list, or none (the workspace's start), means every eligible product. A scope left empty is rejected.
var listed=c.ProductIds??[];var inScope=eligible.Where(x=>listed.Count==0||listed.Contains(x)).ToArray();if(listed.Any(x=>!eligible.Contains(x)))throw new InvalidOperationException("UNTRACKED_STOCKTAKE_SCOPE");if(inScope.Length==0)throw new InvalidOperationException("EMPTY_STOCKTAKE_SCOPE");
// Both dictionaries are keyed by product id so the loop below can index them directly.
var balances=await _db.InventoryBalances.AsNoTracking().Where(x=>x.StoreId==c.StoreId&&inScope.Contains(x.ProductId)).ToDictionaryAsync(x=>x.ProductId,ct);var products=await _db.Products.AsNoTracking().Where(x=>inScope.Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
// Only epochs that are both current for a balance and ACTIVE are loaded, keyed by product. An
// in-scope product without one makes the epochs[id] lookup throw before anything is saved. Two
// active epochs for one product make the dictionary build throw.
var epochIds=balances.Values.Select(x=>x.CurrentTrackingEpochId).Where(x=>x!=null).Select(x=>x!.Value).ToArray();var epochs=await _db.InventoryTrackingEpochs.AsNoTracking().Where(x=>epochIds.Contains(x.Id)&&x.Status==InventoryTrackingEpochStatus.ACTIVE).ToDictionaryAsync(x=>x.ProductId,ct);
// Reference("STK", id) yields "STK-" plus the first 16 upper-cased hex digits of the operation id.
// The formatted string has 36 characters and is cut to 20.
var s=new StocktakeSession(tenant,store,c.Type,Reference("STK",c.OperationId),c.OperationId,c.Actor,c.Note);_db.StocktakeSessions.Add(s);
// The line snapshots the epoch, policy id and policy version. Commit rejects the line if any of
// these change.
foreach(var id in inScope)_db.StocktakeLines.Add(new StocktakeLine(s,products[id],balances[id],epochs[id],modes[id].Mode,modes[id].PolicyId,modes[id].PolicyVersion));
// The session and all its lines are saved in one SaveChanges inside the transaction, so either all
// of them exist or none do.
await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return s;}
finally{await tx.DisposeAsync();}}
/// <summary>
/// A manual set passes accumulate=false, so the given quantity replaces any earlier accepted count.
/// </summary>
public async Task<StocktakeCountAttempt> SetCountAsync(SetStocktakeCountCommand c,CancellationToken ct=default)
=>await CountAsync(c.TenantId,c.SessionId,c.ProductId,c.PhysicalQuantity,c.OperationId,c.Actor,c.CountedAt,c.ExpectedLineVersion,StocktakeCountMethod.MANUAL_SET,null,null,c.Note,false,ct);
/// <summary>
/// The barcode value must match exactly one active barcode, and the session must hold exactly one
/// line for its product. The barcode's multiplier is the quantity, and accumulate=true adds it to
/// the prior accepted count. For example, a prior count of 6 and a multiplier of 12 give a new
/// attempt with 18.
/// </summary>
public async Task<StocktakeCountAttempt> ScanAsync(ScanStocktakeBarcodeCommand c,CancellationToken ct=default)
{Scope(c.TenantId);var barcode=await _db.Barcodes.AsNoTracking().SingleAsync(x=>x.Value==c.Barcode&&x.Status==RecordStatus.ACTIVE,ct);var line=await _db.StocktakeLines.AsNoTracking().SingleAsync(x=>x.SessionId==c.SessionId&&x.ProductId==barcode.ProductId,ct);return await CountAsync(c.TenantId,c.SessionId,line.ProductId,barcode.Multiplier,c.OperationId,c.Actor,c.CountedAt,c.ExpectedLineVersion,StocktakeCountMethod.BARCODE_SCAN,barcode.Value,barcode.Multiplier,c.Note,true,ct);}
private async Task<StocktakeCountAttempt> CountAsync(Guid tenantId,Guid sessionId,Guid productId,decimal quantity,Guid operationId,string actor,DateTimeOffset countedAt,long expectedLineVersion,StocktakeCountMethod method,string? barcode,decimal? multiplier,string? note,bool accumulate,CancellationToken ct)
{Scope(tenantId);InventoryQuantity.ValidateNonNegative(quantity);if(operationId==Guid.Empty)throw new ArgumentException();
// A replay returns the stored attempt only when the session, product and method match. The
// quantity is not compared, so a replayed id with a different quantity still returns the original
// attempt.
var existing=await _db.StocktakeCountAttempts.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==operationId,ct);if(existing is not null){if(existing.SessionId!=sessionId||existing.ProductId!=productId||existing.Method!=method)throw new UnauthorizedAccessException("Count operation context mismatch.");return existing;}
// The session row is locked before the line row, and the balance is locked after both.
using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);try
{var session=await _db.StocktakeSessions.FromSqlInterpolated($"SELECT * FROM jallavan.stocktake_sessions WHERE id={sessionId} FOR UPDATE").SingleAsync(ct);
var line=await _db.StocktakeLines.FromSqlInterpolated($"SELECT * FROM jallavan.stocktake_lines WHERE session_id={sessionId} AND product_id={productId} FOR UPDATE").SingleAsync(ct);
// The caller must send the line version it last read; any count accepted in between makes this
// throw.
if(line.Version!=expectedLineVersion)throw new DbUpdateConcurrencyException("Stale Stocktake Line version.");
session.MarkCounting();
var locked=await InventoryCoordinator.LockAsync(_db,session.StoreId,[productId],ct);var balance=locked[productId];var product=await _db.Products.SingleAsync(x=>x.Id==productId,ct);
// A count is only valid in the epoch the line was created in. An epoch change since creation
// rejects every further count on that line.
if(balance.CurrentTrackingEpochId!=line.TrackingEpochId)throw new InvalidOperationException("INVENTORY_EPOCH_CHANGED");
// Only scans add to the previously accepted attempt's physical quantity. A manual set ignores it.
var total=quantity;if(accumulate&&line.AcceptedCountAttemptId is { } prior)total=(await _db.StocktakeCountAttempts.AsNoTracking().SingleAsync(x=>x.Id==line.AcceptedCountAttemptId,ct)).PhysicalQuantity+quantity;
InventoryQuantity.ValidateNonNegative(total);
// The attempt records the balance as it stands now, not as it stood at session creation, so later
// variance is measured against this snapshot. Accept points the line at this attempt, so the
// latest accepted count wins.
var attempt=new StocktakeCountAttempt(line,operationId,actor,method,total,balance.Quantity,balance.Version,balance.LedgerSequence,balance.CurrentTrackingEpochId!.Value,product.Version,countedAt,barcode,multiplier,note);_db.Add(attempt);line.Accept(attempt);await _db.SaveChangesAsync(ct);
// The failure point fires after the attempt is saved but before the commit. If it throws, the
// transaction is disposed uncommitted and the attempt is rolled back.
await Hit(InventoryCorrectionFailurePoint.AFTER_COUNT_ATTEMPT,ct);await tx.CommitAsync(ct);return attempt;}finally{await tx.DisposeAsync();}}
/// <summary>
/// The version check compares in memory without a row lock, and this path uses no explicit
/// transaction.
/// </summary>
public async Task<StocktakeResult> ReviewAsync(Guid tenantId,Guid sessionId,long expectedVersion,CancellationToken ct=default)
{Scope(tenantId);var session=await _db.StocktakeSessions.SingleAsync(x=>x.Id==sessionId,ct);if(session.Version!=expectedVersion)throw new DbUpdateConcurrencyException("Stale Stocktake Session version.");
var lines=await _db.StocktakeLines.Where(x=>x.SessionId==sessionId).ToListAsync(ct);if(lines.Any(x=>x.AcceptedCountAttemptId is null))throw new InvalidOperationException("UNCOUNTED_STOCKTAKE_LINE");
session.MarkReview();await _db.SaveChangesAsync(ct);
// The final false flags a fresh result; only the commit replay path passes true.
return new(session,await BuildReview(session,lines,ct),false);}
public async Task<StocktakeResult> CommitAsync(CommitStocktakeCommand c,CancellationToken ct=default)
{Scope(c.TenantId);RequireManager(c.ActorRole);
var existing=await _db.StocktakeSessions.AsNoTracking().SingleOrDefaultAsync(x=>x.CommitOperationId==c.OperationId,ct);
if(existing is not null){if(existing.Id!=c.SessionId)throw new UnauthorizedAccessException("Stocktake commit operation context mismatch.");
// A replayed commit rebuilds the review from current data, so it reflects the balances now rather
// than at commit time.
var lines=await _db.StocktakeLines.AsNoTracking().Where(x=>x.SessionId==existing.Id).ToListAsync(ct);return new(existing,await BuildReview(existing,lines,ct),true);}
using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);try
{var session=await _db.StocktakeSessions.FromSqlInterpolated($"SELECT * FROM jallavan.stocktake_sessions WHERE id={c.SessionId} FOR UPDATE").SingleAsync(ct);
if(session.Version!=c.ExpectedSessionVersion)throw new DbUpdateConcurrencyException("Stale Stocktake Session version.");
// The lines are sorted by product id, the same order used when they were created and when the
// review is built.
var lines=await _db.StocktakeLines.Where(x=>x.SessionId==session.Id).OrderBy(x=>x.ProductId).ToListAsync(ct);
// Unlike ReviewAsync, commit also rejects a session with no lines.
if(lines.Count==0||lines.Any(x=>x.AcceptedCountAttemptId is null))throw new InvalidOperationException("UNCOUNTED_STOCKTAKE_LINE");
session.MarkReview();
var balances=await InventoryCoordinator.LockAsync(_db,session.StoreId,lines.Select(x=>x.ProductId),ct);
var products=await _db.Products.Where(x=>lines.Select(y=>y.ProductId).Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
var modes=await new EfInventoryPolicyResolver(_db).ResolveAsync(c.TenantId,session.StoreId,lines.Select(x=>x.ProductId),ct);
var lotPolicies=await new EfLotPolicyResolver(_db).ResolveAsync(c.TenantId,session.StoreId,lines.Select(x=>x.ProductId),ct);
var attempts=await _db.StocktakeCountAttempts.Where(x=>lines.Select(y=>y.AcceptedCountAttemptId!.Value).Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);int adjustments=0;var lotWrites=false;
foreach(var line in lines)
{var balance=balances[line.ProductId];var attempt=attempts[line.AcceptedCountAttemptId!.Value];var mode=modes[line.ProductId];
// Each check throws through Stale, which marks the line before the exception aborts the whole
// commit.
if(balance.CurrentTrackingEpochId!=attempt.TrackingEpochId)throw Stale(line,"INVENTORY_EPOCH_CHANGED");
if(mode.Mode==InventoryTrackingMode.NOT_TRACKED||mode.Mode!=line.TrackingModeSnapshot||mode.PolicyId!=line.PolicyIdSnapshot||mode.PolicyVersion!=line.PolicyVersionSnapshot)throw Stale(line,"INVENTORY_POLICY_CHANGED");
if(products[line.ProductId].Version!=attempt.ProductVersion||products[line.ProductId].Status!=ProductStatus.ACTIVE)throw Stale(line,"PRODUCT_IDENTITY_CHANGED");
// The movements recorded after the count must continue the snapshot exactly. Say the attempt saw
// sequence 10 and quantity 50, and movements 11 (50→47) and 12 (47→52) follow. Then check ends at
// 12 and expected at 52, and both must equal the balance's sequence and quantity.
var movements=await _db.InventoryMovements.Where(x=>x.TrackingEpochId==attempt.TrackingEpochId&&x.LedgerSequence>attempt.LedgerSequence).OrderBy(x=>x.LedgerSequence).ToListAsync(ct);var check=attempt.LedgerSequence;var expected=attempt.ExpectedQuantity;
// A gap in the sequence or a mismatched before-quantity means the ledger does not chain. A void
// movement since the count means the count must be redone rather than committed.
foreach(var movement in movements){if(movement.LedgerSequence!=++check||movement.BeforeQuantity!=expected)throw new InvalidOperationException("INVENTORY_LEDGER_INTEGRITY_ERROR");if(IsCorrection(movement))throw Stale(line,"CORRECTION_CONFLICT_REVIEW_REQUIRED");expected=movement.AfterQuantity;}
if(check!=balance.LedgerSequence||expected!=balance.Quantity)throw new InvalidOperationException("INVENTORY_LEDGER_INTEGRITY_ERROR");
// The variance is measured against the quantity at count time, so sales made after the count stay
// in the balance. For example, a physical count of 45 against an expected 50 gives -5, which
// becomes an ADJUSTMENT_OUT of 5.
var variance=attempt.PhysicalQuantity-attempt.ExpectedQuantity;InventoryMovement? adjustment=null;
if(variance!=0m){var direction=variance>0m?InventoryDirection.IN:InventoryDirection.OUT;var quantity=Math.Abs(variance);
// This failure point fires only for the first adjustment in the session.
adjustment=InventoryCoordinator.Apply(balance,direction==InventoryDirection.IN?InventoryMovementType.ADJUSTMENT_IN:InventoryMovementType.ADJUSTMENT_OUT,direction,quantity,InventoryOrigin.ADJUSTMENT,InventorySourceType.STOCKTAKE_LINE,line.Id,session.Id,c.OperationId,session.Reference,c.Actor,_clock.UtcNow,line.ProductId,null,evidence:$"STOCKTAKE_VARIANCE; CountAttempt:{attempt.Id}");_db.Add(adjustment);adjustments++;if(adjustments==1)await Hit(InventoryCorrectionFailurePoint.AFTER_FIRST_STOCKTAKE_ADJUSTMENT,ct);}
// The flag records whether any line produced a lot write; it gates the lot write authorisation and
// the lot failure point below.
lotWrites|=await LotCoordinator.ApplyStocktakeAsync(_db,line,attempt,balance,lotPolicies[line.ProductId],c.OperationId,c.Actor,_clock.UtcNow,ct);
// The adjustment id stays null when the variance is zero.
line.Complete(variance,adjustment?.Id);
}
// The approval, the session commit, the adjustments and the line completions are saved in one
// SaveChanges. Both failure points fire after that save and before the database commit, so a throw
// there rolls everything back.
_db.Add(new StocktakeApproval(session,c.OperationId,c.Actor,c.ActorRole,c.Evidence));session.Commit(c.OperationId,_clock.UtcNow);await InventoryCoordinator.AuthorizeWrite(_db,ct);if(lotWrites)await LotCoordinator.AuthorizeWrite(_db,ct);await _db.SaveChangesAsync(ct);if(lotWrites)await Hit(InventoryCorrectionFailurePoint.AFTER_LOT_STOCKTAKE_EFFECT,ct);await Hit(InventoryCorrectionFailurePoint.BEFORE_SESSION_COMMIT,ct);await tx.CommitAsync(ct);
return new(session,await BuildReview(session,lines,ct),false);}finally{await tx.DisposeAsync();}}
public async Task<StocktakeSession> CancelAsync(CancelStocktakeCommand c,CancellationToken ct=default)
{Scope(c.TenantId);var existing=await _db.StocktakeSessions.SingleOrDefaultAsync(x=>x.CancelOperationId==c.OperationId,ct);if(existing is not null){if(existing.Id!=c.SessionId)throw new UnauthorizedAccessException("Stocktake cancel operation context mismatch.");return existing;}
using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);try
{var session=await _db.StocktakeSessions.FromSqlInterpolated($"SELECT * FROM jallavan.stocktake_sessions WHERE id={c.SessionId} FOR UPDATE").SingleAsync(ct);
if(session.Version!=c.ExpectedSessionVersion)throw new DbUpdateConcurrencyException("Stale Stocktake Session version.");
// Every line of the session is released, counted or not.
session.Cancel(c.OperationId,_clock.UtcNow);foreach(var line in await _db.StocktakeLines.Where(x=>x.SessionId==session.Id).ToListAsync(ct))line.Release();
await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return session;}finally{await tx.DisposeAsync();}}
public async Task<IReadOnlyList<StocktakeLineReview>> GetReviewAsync(Guid tenantId,Guid sessionId,CancellationToken ct=default)
{Scope(tenantId);var session=await _db.StocktakeSessions.AsNoTracking().SingleAsync(x=>x.Id==sessionId,ct);var lines=await _db.StocktakeLines.AsNoTracking().Where(x=>x.SessionId==sessionId).ToListAsync(ct);return await BuildReview(session,lines,ct);}
/// <summary>
/// Each line costs up to three queries: its balance, its accepted attempt and the movements since
/// that attempt.
/// </summary>
private async Task<IReadOnlyList<StocktakeLineReview>> BuildReview(StocktakeSession session,IReadOnlyList<StocktakeLine> lines,CancellationToken ct)
{var result=new List<StocktakeLineReview>();foreach(var line in lines.OrderBy(x=>x.ProductId))
{var balance=await _db.InventoryBalances.AsNoTracking().SingleAsync(x=>x.StoreId==session.StoreId&&x.ProductId==line.ProductId,ct);
StocktakeCountAttempt? attempt=null;if(line.AcceptedCountAttemptId is not null)attempt=await _db.StocktakeCountAttempts.AsNoTracking().SingleAsync(x=>x.Id==line.AcceptedCountAttemptId,ct);
decimal current=0m;bool correction=false;string? stale=null;if(attempt is not null)
{var movements=await _db.InventoryMovements.AsNoTracking().Where(x=>x.TrackingEpochId==attempt.TrackingEpochId&&x.LedgerSequence>attempt.LedgerSequence).ToListAsync(ct);
// current is the net signed change since the count, not a quantity. For example, movements of +3
// and -1 give 2. Only an epoch change is reported as stale here; policy and product changes are
// checked only at commit.
current=movements.Sum(x=>x.SignedEffect);correction=movements.Any(IsCorrection);if(balance.CurrentTrackingEpochId!=attempt.TrackingEpochId)stale="INVENTORY_EPOCH_CHANGED";}
// Before any count is accepted, the expected quantity falls back to the line's opening snapshot,
// and the physical quantity and variance are null.
result.Add(new(line.Id,line.ProductId,line.Status,attempt?.ExpectedQuantity??line.OpeningExpectedQuantity,attempt?.PhysicalQuantity,attempt==null?null:attempt.PhysicalQuantity-attempt.ExpectedQuantity,attempt?.LedgerSequence,balance.Quantity,current,correction,stale,line.AdjustmentMovementId));}
return result;}
/// <summary>
/// Only these four void movement types count as corrections. They force a recount at commit and are
/// flagged in the review.
/// </summary>
private static bool IsCorrection(InventoryMovement x)=>x.Type is InventoryMovementType.VOID_SALE_IN or InventoryMovementType.VOID_RETURN_OUT or InventoryMovementType.VOID_TRANSFER_IN or InventoryMovementType.VOID_TRANSFER_OUT;
private static InvalidOperationException Stale(StocktakeLine line,string reason){line.MarkStale();return new InvalidOperationException(reason);}
private static string Reference(string prefix,Guid operation)=>$"{prefix}-{operation:N}".Substring(0,Math.Min(20,prefix.Length+1+32)).ToUpperInvariant();
private Task Hit(InventoryCorrectionFailurePoint point,CancellationToken ct)=>_failures?.HitAsync(point,ct)??Task.CompletedTask;
/// <summary>
/// The comparison uses the enum's numeric order, so it relies on roles being declared from lowest
/// to highest rank.
/// </summary>
private static void RequireManager(PlatformRole role){if(role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role or above required.");}
/// <summary>
/// An empty tenant id is rejected even if the context's tenant is also empty.
/// </summary>
private void Scope(Guid tenant){if(tenant==Guid.Empty||_db.TenantId!=tenant)throw new UnauthorizedAccessException("Tenant scope mismatch.");}}
