/*
 * Runs the cash session lifecycle against PostgreSQL through Entity Framework. It opens a session
 * on a terminal, posts cash movements, confirms the count and approves a variance. It also reads
 * the active session, a single session and session history. Each command checks tenant scope, a
 * non-blank actor and a permission, then hashes the command into a fingerprint and looks up its
 * operation id among stored mutations, so a repeated call returns the recorded session instead of
 * writing again. New work runs in one transaction: lock the session or terminal row, check store,
 * terminal and expected version, apply the domain change, append mutation rows, save, let the
 * failure injector throw, and only then commit.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Data;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
/// <summary>
/// The default authorization instance is used when none is injected. The failure injector may stay
/// null, in which case Hit does nothing.
/// </summary>
public sealed class EfCashSessionService(FoundationDbContext db,IClock clock,ICashOperationalAuthorization? authorization=null,ICashSessionFailureInjector? failures=null):ICashSessionService{readonly ICashOperationalAuthorization auth=authorization ?? DefaultCashOperationalAuthorization.Instance;
 /// <summary>
 /// The replay lookup runs before the transaction and outside the try. A repeated operation id with
 /// the same fingerprint returns the stored session, flagged as replayed, with a fresh breakdown;
 /// the same id with a different fingerprint throws.
 /// </summary>
 public async Task<CashSessionCommandResult> OpenAsync(OpenCashSessionCommand c,CancellationToken ct=default){Scope(c.TenantId);Actor(c.Actor);await auth.RequireAsync(c.TenantId,c.StoreId,"SHIFT_OPEN",c.Actor,ct);var fp=Hash(c);var replay=await Replay(c.OperationId,fp,ct);if(replay is not null)return new(replay,true,await Breakdown(replay,ct));
 // Serialization failures (40001), deadlocks (40P01) and unique violations (23505) raised in this
 // block are rethrown as DbUpdateConcurrencyException, so a lost open race looks like any other
 // concurrency conflict.
 try{await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 // Locking the terminal row under serializable isolation makes concurrent opens on one terminal
 // wait for each other. The terminal must belong to the requested store and be active, and the
 // command currency must equal the tenant's.
 var terminal=await db.Terminals.FromSqlInterpolated($"SELECT * FROM jallavan.terminals WHERE id={c.TerminalId} FOR UPDATE").SingleAsync(ct);if(terminal.StoreId!=c.StoreId||terminal.Status!=RecordStatus.ACTIVE)throw new UnauthorizedAccessException("CASH_SESSION_TERMINAL_SCOPE_MISMATCH");var tenant=await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct);if(tenant.Currency!=c.Currency)throw new InvalidOperationException("CASH_SESSION_CURRENCY_MISMATCH");
 // Any session on this terminal that is not CLOSED blocks a new open.
 if(await db.CashSessions.AnyAsync(x=>x.StoreId==c.StoreId&&x.TerminalId==c.TerminalId&&x.Status!=CashSessionStatus.CLOSED,ct))throw new InvalidOperationException("CASH_SESSION_ALREADY_ACTIVE");
 // The per-store sequence row is locked, so numbers are handed out one caller at a time; the
 // number is padded to ten digits, so 42 becomes CS-0000000042. Hit runs after SaveChanges but
 // before commit, so an injected failure leaves the transaction uncommitted and it rolls back on
 // disposal.
 var seq=await Sequence(c.TenantId,c.StoreId,ct);var number=seq.Next();var session=new CashSession(c.TenantId,c.StoreId,c.TerminalId,$"CS-{number:0000000000}",number,c.OpeningFloat,c.Currency,c.Actor.Reference,clock.UtcNow,c.OperationId);db.AddRange(session,new CashSessionMutation(session,c.OperationId,CashSessionMutationKind.OPENED,c.Actor.Reference,$"Opening float {c.OpeningFloat} {c.Currency}",fp,clock.UtcNow));await db.SaveChangesAsync(ct);await Hit(CashSessionFailurePoint.AFTER_OPEN,ct);await tx.CommitAsync(ct);return new(session,false,await Breakdown(session,ct));
 }catch(PostgresException ex) when (ex.SqlState is "40001" or "40P01" or "23505")
 {throw new DbUpdateConcurrencyException("Concurrent Cash Session open lost the database race.",ex);}
 }
 /// <summary>
 /// The terminal must be active in the store, and no open session yields null. Without
 /// FINANCIAL_VIEW the totals are zeroed and the visible flag is false, yet the latest 50
 /// movements, newest first, are still returned.
 /// </summary>
 public async Task<CashSessionSnapshot?> ActiveAsync(Guid tenantId,Guid storeId,Guid terminalId,CashActor actor,CancellationToken ct=default){Scope(tenantId);Actor(actor);await ValidateTerminal(storeId,terminalId,ct);var session=await db.CashSessions.AsNoTracking().SingleOrDefaultAsync(x=>x.StoreId==storeId&&x.TerminalId==terminalId&&x.Status!=CashSessionStatus.CLOSED,ct);if(session is null)return null;var visible=await auth.IsGrantedAsync(tenantId,storeId,"FINANCIAL_VIEW",actor,ct);var b=visible?await Breakdown(session,ct):Hidden(session.Currency);var movements=await db.CashMovements.AsNoTracking().Where(x=>x.SessionId==session.Id).OrderByDescending(x=>x.OccurredAtUtc).Take(50).ToListAsync(ct);return new(session,b,movements,visible);}
 /// <summary>
 /// Any type other than CASH_IN needs the CASH_OUT permission and is logged as CASH_OUT_POSTED.
 /// Read committed is enough here because the session row lock serializes writers. A stale expected
 /// version fails the call.
 /// </summary>
 public async Task<CashSessionCommandResult> PostMovementAsync(PostCashMovementCommand c,CancellationToken ct=default){Scope(c.TenantId);Actor(c.Actor);var permission=c.Type is CashMovementType.CASH_IN ? "CASH_IN" : "CASH_OUT";await auth.RequireAsync(c.TenantId,c.StoreId,permission,c.Actor,ct);var fp=Hash(c);var replay=await Replay(c.OperationId,fp,ct);if(replay is not null)return new(replay,true,await Breakdown(replay,ct));await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);var s=await Lock(c.SessionId,ct);Context(s,c.StoreId,c.TerminalId);Version(s,c.ExpectedVersion);var m=new CashMovement(s,c.Type,c.Amount,c.Reason,c.Actor.Reference,clock.UtcNow,c.OperationId);db.AddRange(m,new CashSessionMutation(s,c.OperationId,c.Type==CashMovementType.CASH_IN?CashSessionMutationKind.CASH_IN_POSTED:CashSessionMutationKind.CASH_OUT_POSTED,c.Actor.Reference,c.Reason,fp,clock.UtcNow));await db.SaveChangesAsync(ct);await Hit(CashSessionFailurePoint.AFTER_MOVEMENT,ct);await tx.CommitAsync(ct);return new(s,false,await Breakdown(s,ct));}
 /// <summary>
 /// Both SHIFT_COUNT and SHIFT_CLOSE are required. The breakdown is taken under the lock before
 /// ConfirmCount, and that same breakdown is returned. When the count closes the session at once, a
 /// second CLOSED mutation gets an operation id from Child, because Replay expects at most one
 /// mutation per operation id.
 /// </summary>
 public async Task<CashSessionCommandResult> ConfirmCountAsync(ConfirmCashCountCommand c,CancellationToken ct=default){Scope(c.TenantId);Actor(c.Actor);await auth.RequireAsync(c.TenantId,c.StoreId,"SHIFT_COUNT",c.Actor,ct);await auth.RequireAsync(c.TenantId,c.StoreId,"SHIFT_CLOSE",c.Actor,ct);var fp=Hash(c);var replay=await Replay(c.OperationId,fp,ct);if(replay is not null)return new(replay,true,await Breakdown(replay,ct));await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Lock(c.SessionId,ct);Context(s,c.StoreId,c.TerminalId);Version(s,c.ExpectedVersion);var b=await Breakdown(s,ct);s.ConfirmCount(b.ExpectedCash,c.CountedCash,c.Actor.Reference,c.VarianceReason,clock.UtcNow,c.OperationId);db.Add(new CashSessionMutation(s,c.OperationId,CashSessionMutationKind.COUNT_CONFIRMED,c.Actor.Reference,c.VarianceReason??"Zero variance",fp,clock.UtcNow));if(s.Status==CashSessionStatus.CLOSED)db.Add(new CashSessionMutation(s,Child(c.OperationId,s.Id),CashSessionMutationKind.CLOSED,c.Actor.Reference,"Zero-variance close",Hash(new{c.OperationId,s.Id}),clock.UtcNow));await db.SaveChangesAsync(ct);await Hit(CashSessionFailurePoint.AFTER_COUNT,ct);await tx.CommitAsync(ct);return new(s,false,b);}
 /// <summary>
 /// Approval always writes both a VARIANCE_APPROVED and a CLOSED mutation, and the reason stored at
 /// count time becomes the approval entry's text.
 /// </summary>
 public async Task<CashSessionCommandResult> ApproveVarianceAsync(ApproveCashVarianceCommand c,CancellationToken ct=default){Scope(c.TenantId);Actor(c.Actor);await auth.RequireAsync(c.TenantId,c.StoreId,"VARIANCE_APPROVE",c.Actor,ct);var fp=Hash(c);var replay=await Replay(c.OperationId,fp,ct);if(replay is not null)return new(replay,true,await Breakdown(replay,ct));await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Lock(c.SessionId,ct);Context(s,c.StoreId,c.TerminalId);Version(s,c.ExpectedVersion);s.ApproveVariance(c.Actor.Reference,clock.UtcNow);db.AddRange(new CashSessionMutation(s,c.OperationId,CashSessionMutationKind.VARIANCE_APPROVED,c.Actor.Reference,s.VarianceReason,fp,clock.UtcNow),new CashSessionMutation(s,Child(c.OperationId,s.Id),CashSessionMutationKind.CLOSED,c.Actor.Reference,"Approved non-zero variance close",Hash(new{c.OperationId,s.Id}),clock.UtcNow));await db.SaveChangesAsync(ct);await Hit(CashSessionFailurePoint.AFTER_APPROVAL,ct);await tx.CommitAsync(ct);return new(s,false,await Breakdown(s,ct));}
 /// <summary>
 /// Unlike ActiveAsync, this requires FINANCIAL_VIEW outright and throws on an unknown id. It
 /// checks store and terminal only after loading, and returns every movement oldest first.
 /// </summary>
 public async Task<CashSessionSnapshot> GetAsync(Guid tenantId,Guid storeId,Guid terminalId,Guid sessionId,CashActor actor,CancellationToken ct=default){Scope(tenantId);Actor(actor);await auth.RequireAsync(tenantId,storeId,"FINANCIAL_VIEW",actor,ct);var s=await db.CashSessions.AsNoTracking().SingleAsync(x=>x.Id==sessionId,ct);Context(s,storeId,terminalId);var b=await Breakdown(s,ct);var m=await db.CashMovements.AsNoTracking().Where(x=>x.SessionId==s.Id).OrderBy(x=>x.OccurredAtUtc).ToListAsync(ct);return new(s,b,m,true);}
 /// <summary>
 /// Skip must be zero or more and take from 1 to 200. The Id tie-breaker keeps paging stable when
 /// sessions share an opening time.
 /// </summary>
 public async Task<IReadOnlyList<CashSession>> HistoryAsync(Guid tenantId,Guid storeId,Guid? terminalId,int skip,int take,CashActor actor,CancellationToken ct=default){Scope(tenantId);Actor(actor);await auth.RequireAsync(tenantId,storeId,"FINANCIAL_VIEW",actor,ct);if(skip<0||take<1||take>200)throw new ArgumentOutOfRangeException();return await db.CashSessions.AsNoTracking().Where(x=>x.StoreId==storeId&&(!terminalId.HasValue||x.TerminalId==terminalId)).OrderByDescending(x=>x.OpenedAtUtc).ThenByDescending(x=>x.Id).Skip(skip).Take(take).ToListAsync(ct);}

 /// <summary>
 /// Each query groups all rows under one constant key to get a single aggregate row; with no rows
 /// it yields null and that part becomes zero. Sale payments count whatever their direction.
 /// Opening 100, sales 250, customer inflow 10, cash in 20, refunds 30 and cash out 40 give
 /// expected cash 100+250+10+20-30-40 = 310.
 /// </summary>
 async Task<CashExpectedBreakdown> Breakdown(CashSession s,CancellationToken ct){var e=db.CashSessionSettlementEffects.AsNoTracking().Where(x=>x.SessionId==s.Id).GroupBy(_=>1).Select(g=>new{Sales=g.Where(x=>x.Source==CashSettlementEffectSource.SALE_PAYMENT).Sum(x=>x.Amount),Customer=g.Where(x=>x.Source==CashSettlementEffectSource.RETURN_SETTLEMENT&&x.Direction==CashSettlementEffectDirection.IN).Sum(x=>x.Amount),Refunds=g.Where(x=>x.Source==CashSettlementEffectSource.RETURN_SETTLEMENT&&x.Direction==CashSettlementEffectDirection.OUT).Sum(x=>x.Amount)});var movement=db.CashMovements.AsNoTracking().Where(x=>x.SessionId==s.Id).GroupBy(_=>1).Select(g=>new{CashIn=g.Where(x=>x.Type==CashMovementType.CASH_IN).Sum(x=>x.Amount),CashOut=g.Where(x=>x.Type==CashMovementType.CASH_OUT).Sum(x=>x.Amount)});var sales=await e.SingleOrDefaultAsync(ct);var movements=await movement.SingleOrDefaultAsync(ct);var open=s.OpeningFloat;var sale=sales?.Sales??0m;var cust=sales?.Customer??0m;var refund=sales?.Refunds??0m;var cashIn=movements?.CashIn??0m;var cashOut=movements?.CashOut??0m;return new(s.OpeningFloat,sale,cust,refund,cashIn,cashOut,open+sale+cust+cashIn-refund-cashOut,s.Currency);}
 /// <summary>
 /// Zeroed totals that keep only the currency, for actors who may not see amounts.
 /// </summary>
 static CashExpectedBreakdown Hidden(string currency)=>new(0,0,0,0,0,0,0,currency);
 /// <summary>
 /// A match whose fingerprint differs means the operation id was reused for another command, and it
 /// is rejected. The session is loaded tracked and shows its current state, not its state when the
 /// operation first ran.
 /// </summary>
 async Task<CashSession?> Replay(Guid operationId,string fingerprint,CancellationToken ct){var mutation=await db.CashSessionMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==operationId,ct);if(mutation is null)return null;if(mutation.ContextFingerprint!=fingerprint)throw new UnauthorizedAccessException("Cash operation replay context mismatch.");return await db.CashSessions.SingleAsync(x=>x.Id==mutation.SessionId,ct);}
 /// <summary>
 /// ON CONFLICT DO NOTHING makes sure the row exists without failing when another caller already
 /// created it. The FOR UPDATE select that follows holds the lock until the transaction ends.
 /// </summary>
 async Task<CashSessionNumberSequence> Sequence(Guid tenantId,Guid storeId,CancellationToken ct){var id=Guid.CreateVersion7();await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO jallavan.cash_session_number_sequences(id,tenant_id,store_id,last_value,created_at,updated_at) VALUES({id},{tenantId},{storeId},0,{clock.UtcNow},{clock.UtcNow}) ON CONFLICT (tenant_id,store_id) DO NOTHING",ct);return await db.CashSessionNumberSequences.FromSqlInterpolated($"SELECT * FROM jallavan.cash_session_number_sequences WHERE tenant_id={tenantId} AND store_id={storeId} FOR UPDATE").SingleAsync(ct);}
 /// <summary>
 /// The row lock is held until commit or rollback, so commands on one session run one after
 /// another. An unknown id throws.
 /// </summary>
 Task<CashSession> Lock(Guid id,CancellationToken ct)=>db.CashSessions.FromSqlInterpolated($"SELECT * FROM jallavan.cash_sessions WHERE id={id} FOR UPDATE").SingleAsync(ct);
 async Task ValidateTerminal(Guid store,Guid terminal,CancellationToken ct){if(!await db.Terminals.AnyAsync(x=>x.Id==terminal&&x.StoreId==store&&x.Status==RecordStatus.ACTIVE,ct))throw new UnauthorizedAccessException("CASH_SESSION_TERMINAL_SCOPE_MISMATCH");}
 /// <summary>
 /// The fingerprint is the uppercase hex SHA-256 of the value's JSON, so changing any serialized
 /// field, the operation id included, changes it.
 /// </summary>
 static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
 /// <summary>
 /// The same two ids always hash to the same Guid, so a retried command derives the same child
 /// operation id.
 /// </summary>
 static Guid Child(Guid a,Guid b){Span<byte> bytes=stackalloc byte[32];a.TryWriteBytes(bytes[..16]);b.TryWriteBytes(bytes[16..]);return new(SHA256.HashData(bytes)[..16]);}
 /// <summary>
 /// A session reached through a store or terminal other than its own is rejected. The expected
 /// version must match exactly, and a blank actor reference is refused.
 /// </summary>
 static void Context(CashSession s,Guid store,Guid terminal){if(s.StoreId!=store||s.TerminalId!=terminal)throw new UnauthorizedAccessException("CASH_SESSION_SCOPE_MISMATCH");}static void Version(CashSession s,long version){if(s.Version!=version)throw new DbUpdateConcurrencyException("Stale Cash Session version.");}static void Actor(CashActor actor){if(string.IsNullOrWhiteSpace(actor.Reference))throw new UnauthorizedAccessException("CASH_ACTOR_REQUIRED");}
 /// <summary>
 /// With no injector this returns a completed task.
 /// </summary>
 Task Hit(CashSessionFailurePoint p,CancellationToken ct)=>failures?.HitAsync(p,ct)??Task.CompletedTask;
 /// <summary>
 /// The tenant must be non-empty and equal the tenant the context is bound to.
 /// </summary>
 void Scope(Guid tenant){if(tenant==Guid.Empty||db.TenantId!=tenant)throw new UnauthorizedAccessException("Tenant scope mismatch.");}}
