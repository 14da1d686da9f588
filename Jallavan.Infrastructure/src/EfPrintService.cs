/*
 * Stores receipt print jobs and moves them through request, claim and finish steps. Each step is
 * logged as a mutation row under the caller's operation id, so repeating a call returns the stored
 * outcome as a replay instead of acting again. Every public method checks the tenant scope and
 * looks for a prior result without locking. It then opens a read-committed transaction, locks the
 * receipt or job row with FOR UPDATE and repeats the lookup before changing anything. Claims hand
 * out leased attempts, and an elapsed lease is expired and replaced.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfPrintService
{
    /// <summary>
    /// failures may be null. When it is set, RequestAsync calls it after saving but before commit,
    /// so anything it throws disposes the transaction uncommitted and the new job is rolled back.
    /// </summary>
    private FoundationDbContext db;private IClock clock;private IPrintFailureInjector? failures;
    public EfPrintService(FoundationDbContext db,IClock clock,IPrintFailureInjector? failures=null)
    {this.db=db;this.clock=clock;this.failures=failures;}
    public async Task<PrintRequestResult> RequestAsync(RequestPrintCommand c,CancellationToken ct=default)
    {
        // Throws before any query when the tenant id is empty or differs from the context's
        // tenant.
        Scope(c.TenantId);
        // Fast path without a lock or transaction: an existing job for this operation id is
        // checked against the command and returned as a replay.
        var existing=await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(existing is not null){ValidateContext(existing,c);return new(existing,true);}
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        // The row lock serializes concurrent requests on the same receipt until commit.
        // SingleAsync throws if no receipt has this id.
        var receipt=await db.Receipts.FromSqlInterpolated($"SELECT * FROM jallavan.receipts WHERE id={c.ReceiptId} FOR UPDATE").SingleAsync(ct);
        ValidateContext(receipt,c);
        // Rechecked under the receipt lock because the earlier unlocked lookup can miss a job
        // committed in between by a request with the same operation id.
        var lost=await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(lost is not null){ValidateContext(lost,c);await tx.CommitAsync(ct);return new(lost,true);}
        // Only one ORIGINAL_RECEIPT job may exist per receipt; any later request for it returns
        // that job as a replay, even under a new operation id.
        if(c.Type==PrintJobType.ORIGINAL_RECEIPT)
        {
            // Tracked query, unlike the other lookups, so the returned job is attached to the
            // context.
            var original=await db.PrintJobs.SingleOrDefaultAsync(x=>x.ReceiptId==receipt.Id&&x.Type==PrintJobType.ORIGINAL_RECEIPT,ct);
            if(original is not null){await tx.CommitAsync(ct);return new(original,true);}
        }
        // With no explicit target id the best store match is chosen. A null result does not stop
        // the job from being created.
        var target=await ResolveTarget(c.TenantId,c.StoreId,c.TerminalId,null,ct);
        var job=new PrintJob(receipt,target,c.Type,c.OperationId,clock.UtcNow,c.Actor,c.Reason);
        // Without a target the job is still saved, logged as REQUESTED under the caller's
        // operation id and as FAILED under a freshly generated id.
        db.AddRange(job,new PrintMutation(job,c.OperationId,PrintMutationKind.REQUESTED,c.Actor,target is null?"Receipt print requested; no target configured":"Receipt print requested"));
        if(target is null)db.Add(new PrintMutation(job,Guid.CreateVersion7(),PrintMutationKind.FAILED,c.Actor,"No enabled RECEIPT_PRINTER target"));
        await db.SaveChangesAsync(ct);
        // Runs inside the open transaction, after SaveChanges has written the rows.
        if(failures is not null)await failures.HitAsync(PrintFailurePoint.AFTER_JOB_PERSISTENCE,ct);
        await tx.CommitAsync(ct);
        // false marks a newly created job, in contrast to the replay paths above.
        return new(job,false);
    }
    public async Task<PrintClaimResult> ClaimAsync(ClaimPrintCommand c,CancellationToken ct=default)
    {
        Scope(c.TenantId);
        // A CLAIMED mutation under this operation id means the claim already happened. It is
        // returned with its recorded attempt and is never re-evaluated.
        var replayMutation=await db.PrintMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId&&x.Kind==PrintMutationKind.CLAIMED,ct);
        if(replayMutation is not null)
        {
            ValidateMutation(replayMutation,c);
            var replayJob=await db.PrintJobs.SingleAsync(x=>x.Id==c.PrintJobId,ct);
            var replayAttempt=await db.PrintAttempts.SingleAsync(x=>x.Id==replayMutation.PrintAttemptId!,ct);
            return new(replayJob,replayAttempt,true,true);
        }
        // A FAILED mutation with no attempt under this operation id is what an earlier no-target
        // claim leaves behind, so it replays as NO_TARGET.
        var peekNoTargetMutation=await db.PrintMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId&&x.Kind==PrintMutationKind.FAILED&&x.PrintAttemptId==null,ct);
        if(peekNoTargetMutation is not null)
        {
            ValidateMutation(peekNoTargetMutation,c);
            var replayJob=await db.PrintJobs.SingleAsync(x=>x.Id==c.PrintJobId,ct);
            return new(replayJob,null,false,true,"NO_TARGET");
        }
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        // Locking the job serializes claims and finishes on it, and the store check runs before
        // any state is read.
        var job=await LockJob(c.PrintJobId,ct);ValidateContext(job,c.StoreId);
        var lost=await db.PrintMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId&&x.Kind==PrintMutationKind.CLAIMED,ct);
        if(lost is not null)
        {
            // A concurrent request won the ledger race before this one.
            ValidateMutation(lost,c);
            await tx.CommitAsync(ct);
            return new(job,await db.PrintAttempts.SingleAsync(x=>x.Id==lost.PrintAttemptId!,ct),true,true);
        }
        // Same no-target recheck as above, repeated under the lock.
        var noTargetMutation=await db.PrintMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId&&x.Kind==PrintMutationKind.FAILED&&x.PrintAttemptId==null,ct);
        if(noTargetMutation is not null)
        {
            ValidateMutation(noTargetMutation,c);
            await tx.CommitAsync(ct);
            return new(job,null,false,true,"NO_TARGET");
        }
        // Example: lease ends 10:05 and now is 10:03, so the job is refused unchanged. At 10:05 or
        // later, or with no lease time, execution falls through to expiry.
        if(job.State==PrintJobState.PROCESSING && job.LeaseExpiresAt is {} leaseExpiresAt && clock.UtcNow<leaseExpiresAt)
        {
            await tx.CommitAsync(ct);
            return new(job,null,false,false,"ACTIVE_LEASE");
        }
        // Reaching here while PROCESSING means the lease has elapsed, so the open attempt is expired
        // and logged under this operation id before a new claim is made.
        if(job.State==PrintJobState.PROCESSING)
        {
            // The active claim has elapsed without final evidence; retain identity and ledger history.
            var expired=await db.PrintAttempts.SingleAsync(x=>x.PrintJobId==job.Id&&x.State==PrintAttemptState.PROCESSING,ct);
            expired.Expire(clock.UtcNow);
            job.ExpireClaim(clock.UtcNow);
            db.Add(new PrintMutation(job,c.OperationId,PrintMutationKind.CLAIM_EXPIRED,c.Claimant,"Expired claim recovered",expired));
        }
        // Target precedence: the command's explicit id first, then the job's initial target for
        // reprints, then automatic lookup. Only reprints may use another terminal's printer.
        var target=await ResolveTarget(c.TenantId,c.StoreId,job.TerminalId,c.PrinterTargetId??(job.IsReprint?job.InitialTargetId:null),ct,job.IsReprint);
        if(target is null)
        {
            // The FAILED mutation without an attempt, keyed to this operation id, is what later
            // retries with the same id find and replay as NO_TARGET.
            job.RejectNoTarget(clock.UtcNow);
            db.Add(new PrintMutation(job,c.OperationId,PrintMutationKind.FAILED,c.Claimant,"No enabled RECEIPT_PRINTER target"));
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return new(job,null,false,false,"NO_TARGET");
        }
        // ClaimedAt and LeaseExpiresAt are read after Claim and dereferenced with !, so they rely
        // on Claim having set both.
        int attemptNo=job.Claim(target,c.Claimant,clock.UtcNow,c.Lease);
        var attempt=new PrintAttempt(job,target,attemptNo,c.Claimant,job.ClaimedAt!.Value,job.LeaseExpiresAt!.Value);
        db.AddRange(attempt,new PrintMutation(job,c.OperationId,PrintMutationKind.CLAIMED,c.Claimant,"Print attempt claimed",attempt));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new(job,attempt,true,false);
    }
    public Task<PrintFinishResult> CompleteAsync(FinishPrintCommand c,CancellationToken ct=default)=>Finish(c,true,ct);
    public Task<PrintFinishResult> FailAsync(FinishPrintCommand c,CancellationToken ct=default)=>Finish(c,false,ct);
    private async Task<PrintFinishResult> Finish(FinishPrintCommand c,bool complete,CancellationToken ct)
    {
        Scope(c.TenantId);
        var kind=complete?PrintMutationKind.COMPLETED:PrintMutationKind.FAILED;
        // Replays match on operation id and kind together. The same id used first to complete and
        // then to fail is not treated as a replay.
        var replay=await db.PrintMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId&&x.Kind==kind,ct);
        if(replay is not null)
        {
            // A replayed operation id that points at another job or attempt throws rather than
            // returning the stored job.
            if(replay.PrintJobId!=c.PrintJobId||replay.PrintAttemptId!=c.PrintAttemptId)throw new UnauthorizedAccessException("Print operation context mismatch.");
            return new(await db.PrintJobs.SingleAsync(x=>x.Id==c.PrintJobId,ct),true);
        }
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        var job=await LockJob(c.PrintJobId,ct);ValidateContext(job,c.StoreId);
        // The attempt must belong to the locked job, otherwise SingleAsync throws.
        var attempt=await db.PrintAttempts.SingleAsync(x=>x.Id==c.PrintAttemptId&&x.PrintJobId==job.Id,ct);
        if(complete){attempt.Complete(c.Claimant,clock.UtcNow);job.Complete(c.Claimant,clock.UtcNow);}
        else {var err=Guard.Text(c.Error??"PRINT_FAILED",2000);attempt.Fail(c.Claimant,clock.UtcNow,err);job.Fail(c.Claimant,clock.UtcNow,err);}
        db.Add(new PrintMutation(job,c.OperationId,kind,c.Claimant,complete?"Printer transport acknowledged completion":c.Error??"PRINT_FAILED",attempt));
        await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
        return new(job,false);
    }
    private async Task<PrinterTarget?> ResolveTarget(Guid tenantId,Guid storeId,Guid terminalId,Guid? targetId,CancellationToken ct,bool allowCrossTerminal=false)
    {
        if(targetId is {} id)
        {
            var explicitTarget=await db.PrinterTargets.SingleAsync(x=>x.Id==id,ct);
            // An explicit target that fails any check throws instead of returning null. A target
            // with no terminal binding passes the terminal check.
            if(explicitTarget.TenantId!=tenantId||explicitTarget.StoreId!=storeId||explicitTarget.Role!=PrinterRole.RECEIPT_PRINTER||!explicitTarget.Enabled||(!allowCrossTerminal&&explicitTarget.TerminalId is {} boundTerminalId&&boundTerminalId!=terminalId))
                throw new UnauthorizedAccessException("Printer target scope/role mismatch.");
            return explicitTarget;
        }
        // Cross-terminal mode drops the terminal filter entirely. Otherwise only this terminal's
        // targets or unbound ones qualify.
        var matches=db.PrinterTargets.Where(x=>x.StoreId==storeId&&x.Role==PrinterRole.RECEIPT_PRINTER&&x.Enabled&&(allowCrossTerminal||(x.TerminalId==terminalId||x.TerminalId==null)));
        // Current-terminal rows outrank generic room/store fallbacks.
        return await matches.OrderByDescending(x=>x.TerminalId==terminalId).FirstOrDefaultAsync(ct);
    }
    private Task<PrintJob> LockJob(Guid id,CancellationToken ct)=>db.PrintJobs.FromSqlInterpolated($"SELECT * FROM jallavan.print_jobs WHERE id={id} FOR UPDATE").SingleAsync(ct);
    private void Scope(Guid tenantId){if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
    /// <summary>
    /// Store always has to match, but terminal only for originals, so reprints may be requested
    /// from any terminal in the store.
    /// </summary>
    private static void ValidateContext(Receipt receipt,RequestPrintCommand c){if(receipt.StoreId!=c.StoreId||(c.Type==PrintJobType.ORIGINAL_RECEIPT&&receipt.TerminalId!=c.TerminalId))throw new UnauthorizedAccessException("Receipt print scope mismatch.");}
    /// <summary>
    /// The type must match as well, so reusing an operation id for a different print type throws.
    /// </summary>
    private static void ValidateContext(PrintJob job,RequestPrintCommand c)
    {if(job.ReceiptId!=c.ReceiptId||job.StoreId!=c.StoreId||(c.Type==PrintJobType.ORIGINAL_RECEIPT&&job.TerminalId!=c.TerminalId)||job.Type!=c.Type)throw new UnauthorizedAccessException("Print operation belongs to another context.");}
    private static void ValidateContext(PrintJob job,Guid storeId){if(job.StoreId!=storeId)throw new UnauthorizedAccessException("Print Job Store mismatch.");}
    private static void ValidateMutation(PrintMutation mutation,ClaimPrintCommand c){if(mutation.PrintJobId!=c.PrintJobId||mutation.StoreId!=c.StoreId)throw new UnauthorizedAccessException("Print claim operation context mismatch.");}
}
