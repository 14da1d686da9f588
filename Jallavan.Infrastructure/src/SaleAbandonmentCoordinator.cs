/*
 * Abandons stuck cash sales across two SQLite databases: a business database holding sales, outbox
 * and conflict rows, and an operational database holding terminal scope and mirror markers.
 * PrepareAsync checks the allowlist, dry-runs a plan per sale, hashes the relevant rows into a
 * snapshot and collects a server proof per sale, up to six at a time. ExecutePreparedAsync
 * revalidates that batch and then runs Execute per sale in three commits: a PREPARED audit row in
 * the business store, a marker in the operational store, then the state changes together with
 * COMPLETED. Rerunning the same requests resumes from whichever commit was last reached.
 * ReadinessAsync independently checks that every abandoned sale, audit row and marker agree.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// Coordinates governed abandonment across deliberately non-atomic stores A
/// and B using a freshness-checked server proof. Store A is durable
/// business truth, Store B is operational mirror state; recovery proves a
/// conservative union rather than one same transaction.
/// </summary>
public sealed class SaleAbandonmentCoordinator
{
    private readonly string _businessPath;
    private readonly string _operationalPath;
    private readonly ISaleAbandonmentServerVerifier _verifier;
    private readonly IClock _clock;
    /// <summary>
    /// Called with a checkpoint name such as "BEFORE_FIRST_WRITE" or "AFTER_STORE_A_INTENT" between
    /// steps; a callback that throws stops the run with the stores in exactly that partial state.
    /// </summary>
    private readonly Action<string>? _failureInjector;
    /// <summary>
    /// Awaited once before the first write and again before each sale, next to any per-call
    /// operationAuthorization.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _authorizeBeforeWrite;
    /// <summary>
    /// Supplies the monotonic timestamps used for round trips and proof age; PrepareAsync falls
    /// back to TimeProvider.System when this is null.
    /// </summary>
    private readonly TimeProvider? _proofTime;
    internal string BusinessPath=>_businessPath;
    /// <summary>
    /// Holds the state frozen by PrepareAsync: the plans as serialized JSON, the snapshot hash, the
    /// timer and one proof receipt per sale id. ExecutePreparedAsync accepts it only from the
    /// coordinator that built it.
    /// </summary>
    public sealed class PreparedBatch
    {
        internal readonly SaleAbandonmentCoordinator Owner;
        internal readonly string PlansJson;
        internal readonly string Snapshot;
        internal readonly TimeProvider Timer;
        internal readonly Dictionary<Guid, ProofReceipt> Proofs;
        public BatchPreparationTiming? Timing { get; internal set; }
        internal PreparedBatch(SaleAbandonmentCoordinator owner,string plans,string snapshot,TimeProvider timer,Dictionary<Guid,ProofReceipt> proofs){Owner=owner;PlansJson=plans;Snapshot=snapshot;Timer=timer;Proofs=proofs;}
        /// <summary>
        /// Deserializes PlansJson on every access, so callers get a fresh copy and cannot alter the
        /// stored plans; later checks compare new serializations against PlansJson itself.
        /// </summary>
        public IReadOnlyList<SaleAbandonmentPlan> Plans=>JsonSerializer.Deserialize<SaleAbandonmentPlan[]>(PlansJson)!;
        /// <summary>
        /// Recomputed on every read because the proof age keeps growing, so a proof that passed
        /// during PrepareAsync can fail here later.
        /// </summary>
        public IReadOnlyList<SaleAbandonmentProofDiagnostic> ProofMetadata => Plans.Select(p => Check(p, Proofs[p.Request.Target.SaleId])).ToArray();
        /// <summary>
        /// The last argument is the time elapsed since the proof arrived, measured on the batch
        /// timer from ReceivedTick.
        /// </summary>
        internal SaleAbandonmentProofDiagnostic Check(SaleAbandonmentPlan plan, ProofReceipt p) => SaleAbandonmentProofValidation.Check(plan.Request.Target,p.Proof,p.RequestId,p.Start,p.Received,p.RoundTrip,Timer.GetElapsedTime(p.ReceivedTick));
    }
    /// <summary>
    /// ReceivedTick is a raw timer timestamp, not a wall time, so proof age cannot be skewed by
    /// wall clock changes.
    /// </summary>
    internal sealed record ProofReceipt(SaleAbandonmentServerProof Proof,Guid RequestId,DateTimeOffset Start,DateTimeOffset Received,TimeSpan RoundTrip,long ReceivedTick);
    /// <summary>
    /// sale_id is the primary key and both operation ids are UNIQUE, so there is at most one audit
    /// row per sale and a remediation id cannot be reused for another sale. phase moves from
    /// PREPARED to COMPLETED.
    /// </summary>
    internal const string AuditSchema="CREATE TABLE IF NOT EXISTS sale_abandonment_audit(\r\n sale_id TEXT PRIMARY KEY,remediation_id TEXT NOT NULL UNIQUE,original_operation_id TEXT NOT NULL UNIQUE,\r\n request_hash TEXT NOT NULL,plan_json TEXT NOT NULL,proof_json TEXT NOT NULL,\r\n phase TEXT NOT NULL,prepared_at TEXT NOT NULL,completed_at TEXT NULL);";
    /// <summary>
    /// Mirror row in the operational store; it repeats the request hash and device scope so
    /// ReadinessCore can match it against the audit row.
    /// </summary>
    internal const string MarkerSchema="CREATE TABLE IF NOT EXISTS sale_abandonment_markers(\r\n sale_id TEXT PRIMARY KEY,remediation_id TEXT NOT NULL UNIQUE,original_operation_id TEXT NOT NULL UNIQUE,\r\n request_hash TEXT NOT NULL,tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,\r\n terminal_id TEXT NOT NULL,device_id TEXT NOT NULL,recorded_at TEXT NOT NULL);";

    /// <summary>
    /// Only stores its arguments; neither database is opened until a method runs.
    /// </summary>
    public SaleAbandonmentCoordinator(string businessPath,string operationalPath,ISaleAbandonmentServerVerifier verifier,IClock clock,Action<string>? failureInjector=null,Func<CancellationToken,Task>? authorizeBeforeWrite=null,TimeProvider? proofTime=null){_businessPath=businessPath;_operationalPath=operationalPath;_verifier=verifier;_clock=clock;_failureInjector=failureInjector;_authorizeBeforeWrite=authorizeBeforeWrite;_proofTime=proofTime;}
    /// <summary>
    /// Builds a list of row sets, serializes it to JSON and returns the lowercase hex SHA-256 of
    /// that JSON, so any change in these rows changes the hash. The transaction, when given,
    /// applies only to business-store queries.
    /// </summary>
    private async Task<string> Snapshot(IReadOnlyList<SaleAbandonmentPlan> plans,CancellationToken ct,SqliteConnection? business=null,SqliteConnection? operational=null,DbTransaction? transaction=null)
    {
        // Called without connections, it opens both stores read-only and recurses with them.
        if(business is null){await using var a=await Open(_businessPath,false,ct);await using var b=await Open(_operationalPath,false,ct);return await Snapshot(plans,ct,a,b);}
        var rows=new List<object>();
        // Covers every unsettled sale in the store, not just the targets, so a new pending sale or
        // a state change on any sale invalidates the batch.
        rows.Add(await Rows(business,transaction,"SELECT sale_id,sync_state FROM local_sales WHERE sync_state NOT IN ('ACCEPTED','ABANDONED') ORDER BY sale_id",ct));
        rows.Add(await Rows(business,transaction,"SELECT tenant_id,store_id,terminal_id,device_id FROM authority",ct));
        rows.Add(await Rows(operational!,null,"SELECT tenant_id,store_id,terminal_id,device_id FROM terminal_scope",ct));
        foreach(var plan in plans){var t=plan.Request.Target;
        rows.Add(await Rows(business,transaction,"SELECT operation_id,tenant_id,store_id,terminal_id,device_id,sync_state,request_fingerprint FROM local_sales WHERE sale_id=$id",ct,("$id",t.SaleId)));
        rows.Add(await Rows(business,transaction,"SELECT id,state,request_fingerprint,last_error_code,last_correlation_id,kind FROM outbox WHERE operation_id=$op",ct,("$op",t.OriginalOperationId)));
        rows.Add(await Rows(business,transaction,"SELECT id,state,kind,error_code,resolved_at,resolution_operation_id FROM sync_conflicts WHERE operation_id=$op ORDER BY id",ct,("$op",t.OriginalOperationId)));
        // A missing audit table adds an empty list, the same JSON as an existing table with no row
        // for this sale, so creating the table alone leaves the hash unchanged.
        if(await Exists(business,"sale_abandonment_audit",ct,transaction))rows.Add(await Rows(business,transaction,"SELECT request_hash,phase FROM sale_abandonment_audit WHERE sale_id=$id",ct,("$id",t.SaleId)));else rows.Add(new List<object[]>());
        // Same placeholder rule for the marker table in the operational store.
        if(await Exists(operational!,"sale_abandonment_markers",ct))rows.Add(await Rows(operational!,null,"SELECT request_hash FROM sale_abandonment_markers WHERE sale_id=$id",ct,("$id",t.SaleId)));else rows.Add(new List<object[]>());}
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rows))));
    }

    /// <summary>Human dry run: validates every target but never writes Store A or Store B.</summary>
    public async Task<IReadOnlyList<SaleAbandonmentPlan>> DryRunAsync(IReadOnlyList<SaleAbandonmentRequest> requests,IReadOnlySet<Guid> authorizedSaleIds,CancellationToken ct=default)
    {
        // Rejects empty, duplicate or incomplete requests before any database is opened.
        ValidateBatch(requests,authorizedSaleIds);
        await using var a=await Open(_businessPath,false,ct);await using var b=await Open(_operationalPath,false,ct);
        var plans=new List<SaleAbandonmentPlan>();
        foreach(var request in requests)
        {
            // Plans are built in request order on shared read-only connections; the first failing
            // target stops the whole dry run.
            try
            {plans.Add(await Plan(a,b,request,ct));}
            catch(InvalidOperationException ex)
            {ex.Data["TargetSaleId"]=request.Target.SaleId;throw;}
        }
        return plans;
    }

    public async Task<PreparedBatch> PrepareAsync(IReadOnlyList<SaleAbandonmentRequest> requests,IReadOnlySet<Guid> authorizedSaleIds,CancellationToken ct=default,IProgress<(int Targets,int ProofsCompleted)>? progress=null)
    {
        // prepareStart is wall time for reporting; prepareTick is the monotonic start for every
        // measured duration.
        var timer=_proofTime??TimeProvider.System;var prepareStart=_clock.UtcNow;var prepareTick=timer.GetTimestamp();
        // The signed requests are verified against one exact human allowlist.
        if(!requests.Select(x=>x.Target.SaleId).ToHashSet().SetEquals(authorizedSaleIds))throw new InvalidOperationException("ABANDONMENT_EXACT_ALLOWLIST_REQUIRED");
        // The prepared batch is immutable. Round trip the signed requests before
        // dry-run, freezing and proof collection so every prior validation and
        // the later execution chain to an identical byte representation.
        requests=JsonSerializer.Deserialize<SaleAbandonmentRequest[]>(JsonSerializer.Serialize(requests))!;
        // The allowlist is rebuilt from the round-tripped requests so validation runs against the
        // same objects that will later be hashed.
        authorizedSaleIds=requests.Select(x=>x.Target.SaleId).ToHashSet();
        var plans=await DryRunAsync(requests,authorizedSaleIds,ct);
        // Reports the target count with zero proofs before any verifier call.
        progress?.Report((plans.Count,0));
        // Taken after the dry run on its own read-only connections; ValidatePreparedAsync and the
        // first Execute compare against this value.
        var snapshot=await Snapshot(plans,ct);
        var localDuration=timer.GetElapsedTime(prepareTick);
        var proofs=new Dictionary<Guid,ProofReceipt>();
        var proofTick=timer.GetTimestamp();var completedProofs=0;
        // Proofs are fetched in windows of six run together, and each window finishes before the
        // next starts; for example, 14 plans give windows of 6, 6 and 2. Any failure inside a
        // window fails the whole prepare.
        foreach(var window in plans.Chunk(6))foreach(var (sale,receipt) in await Task.WhenAll(window.Select(async plan=>
        {
            // A fresh request id per target lets Check tie the returned proof to this exact call.
            var t=plan.Request.Target;var requestId=Guid.NewGuid();
            var start=_clock.UtcNow;var startTick=timer.GetTimestamp();
            SaleAbandonmentServerProof proof;
            // The verifier receives the target with the new ProofRequestId set; the stored plan
            // keeps its own target unchanged.
            try{proof=await _verifier.VerifyAsync(t with{ProofRequestId=requestId},ct);}
            catch(Exception ex)when(ex is JsonException||(ex is InvalidOperationException&&ex.Message=="OPERATOR_RESPONSE_INVALID"))
            {throw new SaleAbandonmentProofRejectedException(new SaleAbandonmentProofDiagnostic("MALFORMED_PROOF",default,null,start,_clock.UtcNow,timer.GetElapsedTime(startTick).TotalMilliseconds,0,0,SaleAbandonmentProofValidation.ClockTolerance.TotalMilliseconds,requestId,null,false,"MALFORMED_PROOF"){
 TargetSaleId=t.SaleId,TargetTenantId=t.TenantId,TargetStoreId=t.StoreId});}
            // Round trip comes from the two monotonic ticks; received is wall time for the
            // diagnostic.
            var receivedTick=timer.GetTimestamp();var received=_clock.UtcNow;var roundTrip=timer.GetElapsedTime(startTick,receivedTick);
            // Age is zero at receipt, so this check tests the proof content and round trip before
            // the proof starts ageing.
            var diagnostic=SaleAbandonmentProofValidation.Check(t,proof,requestId,start,received,roundTrip,TimeSpan.Zero);
            if(!diagnostic.FreshnessPassed)throw new SaleAbandonmentProofRejectedException(diagnostic);
            // Interlocked is needed because the lambdas in one window run concurrently and share
            // the counter.
            progress?.Report((plans.Count,Interlocked.Increment(ref completedProofs)));
            return (t.SaleId,new ProofReceipt(proof,requestId,start,received,roundTrip,receivedTick));
        })))proofs.Add(sale,receipt);
        var proofDuration=timer.GetElapsedTime(proofTick);
        // The validation stage is measured inside the prepared batch.
        var validationTick=timer.GetTimestamp();
        // Plans are serialized once here; this string is the reference every later comparison must
        // match byte for byte.
        var batch=new PreparedBatch(this,JsonSerializer.Serialize(plans),snapshot,timer,proofs);
        // Runs the full validation immediately, so a batch is only returned after its snapshot and
        // dry run have been recomputed once.
        await ValidatePreparedAsync(batch,ct);
        // Timing splits the total into the local phase, proof collection and validation, plus
        // per-proof diagnostics as they stand at this moment.
        batch.Timing=new(prepareStart,_clock.UtcNow,timer.GetElapsedTime(prepareTick).TotalMilliseconds,localDuration.TotalMilliseconds,proofDuration.TotalMilliseconds,timer.GetElapsedTime(validationTick).TotalMilliseconds,batch.ProofMetadata);
        return batch;
    }
    public async Task ValidatePreparedAsync(PreparedBatch batch,CancellationToken ct=default)
    {
        // A batch from another coordinator instance is rejected even if it points at the same
        // paths.
        if(!ReferenceEquals(batch.Owner,this))throw new InvalidOperationException("ABANDONMENT_FOREIGN_PLAN");
        // Uses each proof's current age, so a batch left waiting can expire here.
        foreach(var proof in batch.ProofMetadata)if(!proof.FreshnessPassed)throw new SaleAbandonmentProofRejectedException(proof);
        // Any change to the hashed rows since preparation fails the batch.
        if(await Snapshot(batch.Plans,ct)!=batch.Snapshot)throw new InvalidOperationException("ABANDONMENT_BATCH_STATE_CHANGED");
        var plans=batch.Plans;
        // Re-runs the dry run and compares its serialization with PlansJson. For sales that
        // already have an audit row, Plan returns the stored plan, so a resumed batch still
        // matches.
        if(JsonSerializer.Serialize(await DryRunAsync(plans.Select(p=>p.Request).ToArray(),plans.Select(p=>p.Request.Target.SaleId).ToHashSet(),ct))!=batch.PlansJson)
            throw new InvalidOperationException("ABANDONMENT_BATCH_STATE_CHANGED");
    }

    public async Task<IReadOnlyList<SaleAbandonmentResult>> ExecutePreparedAsync(PreparedBatch batch,CancellationToken ct=default,Func<CancellationToken,Task>? operationAuthorization=null,Func<CancellationToken,Task>? beforeExecution=null,Func<SaleAbandonmentResult,CancellationToken,Task>? progress=null,Action<Guid>? starting=null)
    {
        // Validation runs before the authorization callbacks and again after them, because
        // awaiting authorization can take long enough for proofs to age or rows to change.
        await ValidatePreparedAsync(batch,ct);
        if(_authorizeBeforeWrite!=null)await _authorizeBeforeWrite(ct);if(operationAuthorization!=null)await operationAuthorization(ct);
        _failureInjector?.Invoke("BEFORE_FIRST_WRITE");
        await ValidatePreparedAsync(batch,ct);
        // Last hook before any write; it runs after the second validation.
        if(beforeExecution!=null)await beforeExecution(ct);
        // Only the first sale's Execute gets the batch. Once that sale is abandoned the
        // whole-batch snapshot changes, so the batch-wide recheck can run only before any sale is
        // written.
        var results=new List<SaleAbandonmentResult>();var first=true;
        foreach(var plan in batch.Plans)
        {
            starting?.Invoke(plan.Request.Target.SaleId);
            // Authorization is awaited again per sale, so revoking it stops the remaining sales
            // while earlier ones stay completed.
            if(_authorizeBeforeWrite!=null)await _authorizeBeforeWrite(ct);if(operationAuthorization!=null)await operationAuthorization(ct);
            var receipt=batch.Proofs[plan.Request.Target.SaleId];
            // Rechecks this sale's proof age at call time; Execute calls it between its steps so
            // an expiring proof stops the sale mid-way.
            Action requireFreshProof=()=>{var rejected=batch.Check(plan,receipt);if(!rejected.FreshnessPassed){throw new SaleAbandonmentProofRejectedException(rejected);}};
            requireFreshProof();
            var result=await Execute(plan,receipt.Proof,requireFreshProof,ct,first?batch:null);first=false;
            results.Add(result);
            // Progress is reported after each sale commits, so the caller sees finished sales even
            // if a later one fails.
            if(progress!=null)await progress(result,ct);
            _failureInjector?.Invoke("AFTER_SALE_COMPLETED");
        }
        return results;
    }
    /// <summary>
    /// Prepares and executes in one call without progress, timing or pre-execution hooks.
    /// </summary>
    public async Task<IReadOnlyList<SaleAbandonmentResult>> AbandonAsync(IReadOnlyList<SaleAbandonmentRequest> requests,IReadOnlySet<Guid> authorizedSaleIds,CancellationToken ct=default,Func<CancellationToken,Task>? operationAuthorization=null)
    {var batch=await PrepareAsync(requests,authorizedSaleIds,ct);return await ExecutePreparedAsync(batch,ct,operationAuthorization);}
    /// <summary>
    /// Binds each sale to exactly one request and one remediation id.
    /// </summary>
    private static void ValidateBatch(IReadOnlyList<SaleAbandonmentRequest> requests,IReadOnlySet<Guid> allowlist)
    {
        // Every human target and durable remediation are bound one-to-one.
        if(requests.Count==0||requests.Select(x=>x.Target.SaleId).Distinct().Count()!=requests.Count||requests.Select(x=>x.RemediationOperationId).Distinct().Count()!=requests.Count)throw new InvalidOperationException("ABANDONMENT_BATCH_INVALID");
        // Each request must be on the allowlist, use non-empty ids, be marked SAFE_TO_ABANDON and
        // carry non-blank reason, evidence, actor and attestation.
        foreach(var r in requests)if(!allowlist.Contains(r.Target.SaleId)||r.RemediationOperationId==Guid.Empty||r.Target.SaleId==Guid.Empty||r.Target.OriginalOperationId==Guid.Empty||r.Disposition!=HistoricalSaleDisposition.SAFE_TO_ABANDON||string.IsNullOrWhiteSpace(r.Reason)||string.IsNullOrWhiteSpace(r.EvidenceReference)||string.IsNullOrWhiteSpace(r.Actor)||string.IsNullOrWhiteSpace(r.OperatorAttestation))throw new InvalidOperationException("ABANDONMENT_AUTHORIZATION_INVALID");
    }
    /// <summary>
    /// Pure read: returns the plan a request would execute, or throws with a code naming the first
    /// mismatch. An optional business-store transaction lets Execute re-plan inside its write
    /// transaction.
    /// </summary>
    private static async Task<SaleAbandonmentPlan> Plan(SqliteConnection a,SqliteConnection b,SaleAbandonmentRequest request,CancellationToken ct,DbTransaction? transaction=null)
    {
        // Both stores must hold exactly this target's device scope before any sale row is read.
        var t=request.Target;await Scope(b,"terminal_scope",t,ct);await Scope(a,"authority",t,ct,transaction);
        var sale=await Row(a,transaction,"SELECT operation_id,tenant_id,store_id,terminal_id,device_id,sync_state,request_fingerprint FROM local_sales WHERE sale_id=$id",ct,("$id",t.SaleId));
        // The sale row must exist and match the target's original operation id, all four scope ids
        // and the request fingerprint.
        if(sale==null||!Same(sale[0],t.OriginalOperationId)||!Same(sale[1],t.TenantId)||!Same(sale[2],t.StoreId)||!Same(sale[3],t.TerminalId)||!Same(sale[4],t.DeviceId)||(string)sale[6]!=t.RequestFingerprint)throw new InvalidOperationException("ABANDONMENT_TARGET_MISMATCH");
        // The expected-state row is the durable replay lock.
        if(await Exists(a,"sale_abandonment_audit",ct,transaction))
        {
            // An audit row means this sale was already started, so the request is checked as a
            // replay instead of as a new plan.
            var prior=await Row(a,transaction,"SELECT request_hash,plan_json FROM sale_abandonment_audit WHERE sale_id=$id",ct,("$id",t.SaleId));
            if(prior!=null)
            {
                // The replay must hash to the same value as the request that wrote the audit row.
                if((string)prior[0]!=Hash(request))throw new InvalidOperationException("ABANDONMENT_REPLAY_MISMATCH");
                var original=JsonSerializer.Deserialize<SaleAbandonmentPlan>((string)prior[1])!;var phase=await Row(a,transaction,"SELECT phase FROM sale_abandonment_audit WHERE sale_id=$id",ct,("$id",t.SaleId));
                // A same target may already be partially terminal. A never-before
                // seen request must not silently match that terminal state.
                var q=await Row(a,transaction,"SELECT id,state,request_fingerprint,last_error_code,last_correlation_id,kind FROM outbox WHERE operation_id=$op",ct,("$op",t.OriginalOperationId));
                // Expected states depend on the phase: COMPLETED needs the sale, outbox and
                // conflicts already abandoned and resolved by this remediation id, while PREPARED
                // needs them untouched at the stored before-states.
                var completed=(string)phase![0]=="COMPLETED";var c=await Rows(a,transaction,"SELECT id,state,kind,resolution_operation_id FROM sync_conflicts WHERE operation_id=$op",ct,("$op",t.OriginalOperationId));
                // Conflict ids must equal the stored set regardless of order; the outbox id,
                // fingerprint, kind, error code and correlation id must also match the stored
                // plan.
                if(q==null||!Same(q[0],original.OutboxId)||(string)q[2]!=t.OutboxFingerprint||(string)q[5]!="CASH_SALE"||((q[3] is DBNull?null:(string)q[3])!=original.ErrorCode)||((q[4] is DBNull?null:(string)q[4])!=original.CorrelationId)||(string)sale[5]!=(completed?"ABANDONED":original.BeforeSaleState)||(string)q[1]!=(completed?"ABANDONED":original.BeforeOutboxState)||!c.Select(x=>Guid.Parse((string)x[0])).Order().SequenceEqual(original.OpenConflictIds.Order())||c.Any(x=>(string)x[1]!=(completed?"RESOLVED_ABANDONED":"OPEN")||(string)x[2]!="INVENTORY"||(completed&&!Same(x[3],request.RemediationOperationId))))throw new InvalidOperationException("ABANDONMENT_REPLAY_INCONSISTENT");
                // A second exact request can use the stored B marker to finish safely.
                if(await Exists(b,"sale_abandonment_markers",ct)){var marker=await Row(b,null,"SELECT request_hash FROM sale_abandonment_markers WHERE sale_id=$id",ct,("$id",t.SaleId));if(marker!=null&&(string)marker[0]!=Hash(request))throw new InvalidOperationException("ABANDONMENT_STORE_B_MISMATCH");}
                // Returns the stored plan rather than a new one, so replay comparisons match
                // PlansJson.
                return original;
            }
        }
        var queue=await Row(a,transaction,"SELECT id,state,request_fingerprint,last_error_code,last_correlation_id,kind FROM outbox WHERE operation_id=$op",ct,("$op",t.OriginalOperationId));
        // A new request must find a CASH_SALE outbox row with the expected fingerprint, both
        // states equal to the target's expected states, and a state pair that LocalSaleLifecycle
        // allows to be abandoned.
        if(queue==null||(string)queue[5]!="CASH_SALE"||(string)queue[2]!=t.OutboxFingerprint||(string)sale[5]!=t.ExpectedSaleState||(string)queue[1]!=t.ExpectedOutboxState||!LocalSaleLifecycle.CanAbandon((string)sale[5],(string)queue[1]))throw new InvalidOperationException("ABANDONMENT_SOURCE_STATE_INVALID");
        // Conflict ids are sorted so they can be compared as a set with the target's list.
        var conflicts=await Rows(a,transaction,"SELECT id,state,kind FROM sync_conflicts WHERE operation_id=$op",ct,("$op",t.OriginalOperationId));var ids=conflicts.Select(x=>Guid.Parse((string)x[0])).Order().ToArray();
        // Every conflict must be OPEN and of kind INVENTORY, and the ids must equal the target's
        // ConflictIds exactly, with none missing or extra.
        if(!ids.SequenceEqual(t.ConflictIds.Order())||conflicts.Any(x=>(string)x[1]!="OPEN"||(string)x[2]!="INVENTORY"))throw new InvalidOperationException("ABANDONMENT_CONFLICT_TARGET_MISMATCH");
        // Records the before-states and open conflict ids that Execute later requires unchanged,
        // plus the fixed target states.
        return new(request,Guid.Parse((string)queue[0]),(string)sale[5],(string)queue[1],queue[3] is DBNull?null:(string)queue[3],queue[4] is DBNull?null:(string)queue[4],ids,"ABANDONED",0,0,"ABANDONED","RESOLVED_ABANDONED");
    }
    // Bind expected source states before either store is written. A stale plan
    // may never become a valid idempotency receipt after the state moved.
    private async Task<SaleAbandonmentResult> Execute(SaleAbandonmentPlan plan,SaleAbandonmentServerProof proof,Action requireFreshProof,CancellationToken ct,PreparedBatch? firstBatch=null)
    {
        // Each sale opens its own write connections to both stores; nothing is shared between
        // sales.
        var r=plan.Request;var t=r.Target;var requestHash=Hash(r);await using var a=await Open(_businessPath,true,ct);await using var b=await Open(_operationalPath,true,ct);
        await Scope(a,"authority",t,ct);await Scope(b,"terminal_scope",t,ct);
        // Store A first: the durable audit is the interrupted-operation truth.
        await using(var tx=a.BeginTransaction())
        {requireFreshProof();if(firstBatch!=null){foreach(var proofState in firstBatch.ProofMetadata)if(!proofState.FreshnessPassed)throw new SaleAbandonmentProofRejectedException(proofState);if(await Snapshot(firstBatch.Plans,ct,a,b,tx)!=firstBatch.Snapshot)throw new InvalidOperationException("ABANDONMENT_BATCH_STATE_CHANGED");foreach(var prepared in firstBatch.Plans){var p=await Plan(a,b,prepared.Request,ct,tx);if(JsonSerializer.Serialize(p)!=JsonSerializer.Serialize(prepared))throw new InvalidOperationException("ABANDONMENT_BATCH_STATE_CHANGED");}}
        // The audit table is created inside the transaction if missing; an existing row for this
        // sale must carry the same request hash.
        await Cmd(a,tx,AuditSchema,ct);var prior=await Row(a,tx,"SELECT request_hash,phase FROM sale_abandonment_audit WHERE sale_id=$id",ct,("$id",t.SaleId));if(prior!=null&&(string)prior[0]!=requestHash)throw new InvalidOperationException("ABANDONMENT_REPLAY_MISMATCH");
        // Without a prior row the sale is re-planned inside the transaction and must serialize
        // identically to the prepared plan before the PREPARED row is inserted. A resumed run
        // skips the insert and keeps the first row.
        if(prior==null)
        {var current=await Plan(a,b,r,ct,tx);if(JsonSerializer.Serialize(current)!=JsonSerializer.Serialize(plan))throw new InvalidOperationException("ABANDONMENT_TARGET_CHANGED");requireFreshProof();await Cmd(a,tx,"INSERT INTO sale_abandonment_audit VALUES($sale,$rem,$op,$hash,$plan,$proof,'PREPARED',$at,NULL)",ct,("$sale",t.SaleId),("$rem",r.RemediationOperationId),("$op",t.OriginalOperationId),("$hash",requestHash),("$plan",JsonSerializer.Serialize(plan)),("$proof",JsonSerializer.Serialize(proof)),("$at",_clock.UtcNow.ToString("O")));}
        requireFreshProof();
        // Once this commits, the PREPARED row is the record that the sale was started, even if
        // later steps never run.
        tx.Commit();
        }
        // A stop here leaves a PREPARED audit row with no marker; the same request run again finds
        // the row and continues.
        _failureInjector?.Invoke("AFTER_STORE_A_INTENT");
        // Operational mirror second. B without the exact A intent is rejected.
        await using(var tx=b.BeginTransaction())
        {requireFreshProof();await Cmd(b,tx,MarkerSchema,ct);var marker=await Row(b,tx,"SELECT request_hash FROM sale_abandonment_markers WHERE sale_id=$id",ct,("$id",t.SaleId));if(marker!=null&&(string)marker[0]!=requestHash)throw new InvalidOperationException("ABANDONMENT_STORE_B_MISMATCH");
        // Inserted only when absent, so a resumed run keeps the first marker.
        if(marker==null)await Cmd(b,tx,"INSERT INTO sale_abandonment_markers VALUES($sale,$rem,$op,$hash,$tenant,$store,$terminal,$device,$at)",ct,("$sale",t.SaleId),("$rem",r.RemediationOperationId),("$op",t.OriginalOperationId),("$hash",requestHash),("$tenant",t.TenantId),("$store",t.StoreId),("$terminal",t.TerminalId),("$device",t.DeviceId),("$at",_clock.UtcNow.ToString("O")));
        requireFreshProof();
        tx.Commit();
        }
        // A stop here leaves audit and marker but no state changes; a rerun goes straight to the
        // completion step.
        _failureInjector?.Invoke("AFTER_STORE_B_MARKER");
        // Completes Store A only when every source row remains unchanged.
        await using(var txa=a.BeginTransaction())
        {
            requireFreshProof();
            // The row is known to exist because the first transaction either inserted it or found
            // it.
            var audit=await Row(a,txa,"SELECT phase FROM sale_abandonment_audit WHERE sale_id=$id",ct,("$id",t.SaleId));
            // A COMPLETED row ends the transaction without writes, then the finished state is
            // checked outside it and reported as ALREADY_ABANDONED.
            if((string)audit![0]=="COMPLETED")
            {
                txa.Commit();
                var current=await Row(a,null,"SELECT s.sync_state,o.state,o.request_fingerprint FROM local_sales s JOIN outbox o ON o.operation_id=s.operation_id WHERE s.sale_id=$id",ct,("$id",t.SaleId));
                var resolved=await Rows(a,null,"SELECT id,state,resolution_operation_id FROM sync_conflicts WHERE operation_id=$op",ct,("$op",t.OriginalOperationId));
                // Fails if the sale or outbox is not ABANDONED, the outbox fingerprint changed, or
                // the resolved conflicts differ from the planned set or name another remediation
                // id.
                if(current==null||(string)current[0]!="ABANDONED"||(string)current[1]!="ABANDONED"||(string)current[2]!=t.OutboxFingerprint||!resolved.Select(x=>Guid.Parse((string)x[0])).Order().SequenceEqual(plan.OpenConflictIds.Order())||resolved.Any(x=>(string)x[1]!="RESOLVED_ABANDONED"||!Same(x[2],r.RemediationOperationId)))throw new InvalidOperationException("ABANDONMENT_REPLAY_INCONSISTENT");
                return new(t.SaleId,r.RemediationOperationId,"ALREADY_ABANDONED");
            }
            // Complete only the exact source snapshot.
            var sync=await Row(a,txa,"SELECT sync_state FROM local_sales WHERE sale_id=$id",ct,("$id",t.SaleId));var state=await Row(a,txa,"SELECT state FROM outbox WHERE id=$id",ct,("$id",plan.OutboxId));
            // Sale and outbox must still be in the planned before-states, or completion stops and
            // nothing in this transaction is committed.
            if((string)sync![0]!=plan.BeforeSaleState||(string)state![0]!=plan.BeforeOutboxState)throw new InvalidOperationException("ABANDONMENT_STATE_CHANGED_DURING_RECOVERY");
            // Outbox scheduling and lease fields are cleared together with the state change.
            await Cmd(a,txa,"UPDATE local_sales SET sync_state='ABANDONED' WHERE sale_id=$sale",ct,("$sale",t.SaleId));await Cmd(a,txa,"UPDATE outbox SET state='ABANDONED',next_attempt_at=NULL,lease_until=NULL WHERE id=$id",ct,("$id",plan.OutboxId));
            // Each planned conflict must update exactly one row that is still OPEN; otherwise the
            // sale fails and this transaction is never committed.
            foreach(var conflict in plan.OpenConflictIds)if(await Cmd(a,txa,"UPDATE sync_conflicts SET state='RESOLVED_ABANDONED',resolved_at=$at,resolution_operation_id=$rem WHERE id=$id AND operation_id=$op AND state='OPEN'",ct,("$at",_clock.UtcNow.ToString("O")),("$rem",r.RemediationOperationId),("$id",conflict),("$op",t.OriginalOperationId))!=1)throw new InvalidOperationException("ABANDONMENT_CONFLICT_CHANGED");
            // The state writes are not yet committed here; a stop rolls them back and leaves the
            // audit row PREPARED.
            _failureInjector?.Invoke("AFTER_STATE_WRITES_BEFORE_AUDIT");
            // The phase change commits in the same transaction as the state writes, so a COMPLETED
            // row always comes with the abandoned states.
            await Cmd(a,txa,"UPDATE sale_abandonment_audit SET phase='COMPLETED',completed_at=$at WHERE sale_id=$id",ct,("$at",_clock.UtcNow.ToString("O")),("$id",t.SaleId));
            requireFreshProof();
            txa.Commit();
        }
        return new(t.SaleId,r.RemediationOperationId,"ABANDONED");
    }

    /// <summary>
    /// Listed database, JSON, format and validation errors, including a scope mismatch thrown while
    /// checking, turn into a not-ready result of (false, 1, 0) rather than an exception.
    /// </summary>
    public static async Task<SaleRemediationReadiness> ReadinessAsync(string businessPath,string operationalPath,CancellationToken ct=default)
    {
        try
        {
            return await ReadinessCore(businessPath,operationalPath,ct);
        }
        catch(Exception ex) when(ex is SqliteException or JsonException or InvalidOperationException or FormatException)
        {
            // An unreadable release database is a fail-closed release gate.
            return new(false,1,0);
        }
    }

    private static async Task<SaleRemediationReadiness> ReadinessCore(string businessPath,string operationalPath,CancellationToken ct)
    {
        await using var a=await Open(businessPath,false,ct);
        // Counts sales with an unknown state or a state that disagrees with their outbox row.
        // Without an outbox row only ACCEPTED is valid; with one, ACCEPTED and ABANDONED must
        // appear on both sides or neither. For example, sale ABANDONED with outbox PENDING counts
        // as one.
        var invalid=(await Rows(a,null,"SELECT s.sync_state,o.state FROM local_sales s LEFT JOIN outbox o ON o.operation_id=s.operation_id",ct)).Count(x=>!LocalSaleLifecycle.IsKnown((string)x[0]!)||(x[1] is DBNull?(string)x[0]!="ACCEPTED":(!LocalSaleLifecycle.IsKnown((string)x[1]!)||((string)x[0]=="ACCEPTED")!=((string)x[1]=="ACCEPTED")||((string)x[0]=="ABANDONED")!=((string)x[1]=="ABANDONED"))));
        if(invalid>0)return new(false,invalid,0);
        var abandoned=await Rows(a,null,"SELECT sale_id FROM local_sales WHERE sync_state='ABANDONED'",ct);
        // Without an audit table, every abandoned sale and every marker is unaccounted for;
        // readiness requires both counts to be zero.
        if(!await Exists(a,"sale_abandonment_audit",ct))
        {
            int orphanMarkers=0;
            if(File.Exists(operationalPath))
            {
                await using var operational=await Open(operationalPath,false,ct);
                if(await Exists(operational,"sale_abandonment_markers",ct))
                {
                    var markers=await Rows(operational,null,"SELECT sale_id FROM sale_abandonment_markers",ct);
                    orphanMarkers=markers.Count;
                }
            }
            return new(abandoned.Count+orphanMarkers==0,abandoned.Count+orphanMarkers,abandoned.Count);
        }
        var audits=await Rows(a,null,"SELECT sale_id,remediation_id,original_operation_id,request_hash,phase,plan_json,proof_json FROM sale_abandonment_audit",ct);
        // Audit rows but no operational database (or, below, no marker table) means nothing can be
        // matched, so the larger of the audit and abandoned counts is reported.
        if(!File.Exists(operationalPath))return new(audits.Count+abandoned.Count==0,Math.Max(audits.Count,abandoned.Count),abandoned.Count);
        await using var b=await Open(operationalPath,false,ct);
        if(!await Exists(b,"sale_abandonment_markers",ct))return new(audits.Count+abandoned.Count==0,Math.Max(audits.Count,abandoned.Count),abandoned.Count);
        // Abandoned sales without an audit row, then markers without an audit row, each count as
        // incomplete.
        int incomplete=abandoned.Count(x=>!audits.Any(y=>(string)y[0]==(string)x[0]));
        var allMarkers=await Rows(b,null,"SELECT sale_id FROM sale_abandonment_markers",ct);
        incomplete+=allMarkers.Count(x=>!audits.Any(y=>(string)y[0]==(string)x[0]));
        foreach(var audit in audits)
        {
            var plan=JsonSerializer.Deserialize<SaleAbandonmentPlan>((string)audit[5]!)!;var t=plan.Request.Target;
            var proof=JsonSerializer.Deserialize<SaleAbandonmentServerProof>((string)audit[6]!)!;
            // A scope mismatch throws here and is reported by ReadinessAsync as not ready.
            await Scope(a,"authority",t,ct);
            await Scope(b,"terminal_scope",t,ct);
            var marker=await Row(b,null,"SELECT remediation_id,original_operation_id,request_hash,tenant_id,store_id,terminal_id,device_id FROM sale_abandonment_markers WHERE sale_id=$id",ct,("$id",(string)audit[0]));
            var states=await Row(a,null,"SELECT s.sync_state,o.state,o.last_error_code,o.last_correlation_id,s.request_fingerprint,o.request_fingerprint,s.operation_id,o.kind,o.id FROM local_sales s JOIN outbox o ON o.operation_id=s.operation_id WHERE s.sale_id=$id",ct,("$id",(string)audit[0]));
            var conflicts=await Rows(a,null,"SELECT id,state,resolution_operation_id FROM sync_conflicts WHERE operation_id=$op",ct,("$op",t.OriginalOperationId));
            // An audit passes only when COMPLETED, its marker repeats the same remediation id,
            // operation id, hash and scope, the proof shows zero sales, payments, receipts and
            // inventory movements, and the sale, outbox and conflicts match the stored plan in the
            // abandoned state. PREPARED rows therefore count as incomplete.
            if((string)audit[4]=="COMPLETED"&&marker!=null&&states!=null&&Same(audit[0],t.SaleId)&&Same(audit[1],plan.Request.RemediationOperationId)&&Same(audit[2],t.OriginalOperationId)&&plan.Request.Disposition==HistoricalSaleDisposition.SAFE_TO_ABANDON&&proof.SaleId==t.SaleId&&proof.OriginalOperationId==t.OriginalOperationId&&proof.TenantId==t.TenantId&&proof.StoreId==t.StoreId&&proof.Sales==0&&proof.Payments==0&&proof.Receipts==0&&proof.InventoryMovements==0&&!string.IsNullOrWhiteSpace(proof.EvidenceReference)&&Enumerable.Range(0,3).All(i=>Equals(marker[i],audit[i+1]))&&(string)audit[3]==Hash(plan.Request)&&Same(marker[3],t.TenantId)&&Same(marker[4],t.StoreId)&&Same(marker[5],t.TerminalId)&&Same(marker[6],t.DeviceId)&&(string)states[0]=="ABANDONED"&&(string)states[1]=="ABANDONED"&&(string)states[4]==t.RequestFingerprint&&(string)states[5]==t.OutboxFingerprint&&Same(states[6],t.OriginalOperationId)&&(string)states[7]=="CASH_SALE"&&Same(states[8],plan.OutboxId)&&(states[2] is DBNull?null:(string)states[2])==plan.ErrorCode&&(states[3] is DBNull?null:(string)states[3])==plan.CorrelationId&&conflicts.Select(x=>Guid.Parse((string)x[0]!)).Order().SequenceEqual(plan.OpenConflictIds.Order())&&!conflicts.Any(x=>(string)x[1]!="RESOLVED_ABANDONED"||!Same(x[2],plan.Request.RemediationOperationId)))continue;
            incomplete++;
        }
        return new(incomplete==0,incomplete,abandoned.Count);
    }

    /// <summary>
    /// Returns null when the table or row is missing; otherwise a JSON object with plan and proof
    /// embedded as JSON, the phase and both timestamps, completedAt null until completion.
    /// </summary>
    public static async Task<string?> ReadAuditAsync(string businessPath,Guid saleId,CancellationToken ct=default)
    {await using var c=await Open(businessPath,false,ct);if(!await Exists(c,"sale_abandonment_audit",ct))return null;var row=await Row(c,null,"SELECT plan_json,proof_json,phase,prepared_at,completed_at FROM sale_abandonment_audit WHERE sale_id=$id",ct,("$id",saleId));return row==null?null:JsonSerializer.Serialize(new{plan=JsonSerializer.Deserialize<JsonElement>((string)row[0]!),proof=JsonSerializer.Deserialize<JsonElement>((string)row[1]!),phase=row[2],preparedAt=row[3],completedAt=row[4] is DBNull?null:row[4]});}
    // Each store must hold exactly the target's device scope;
    // same tenant alone is not a sufficient device proof.
    private static async Task Scope(SqliteConnection c,string table,SaleAbandonmentTarget t,CancellationToken ct,DbTransaction? tx=null)
    {var rows=await Rows(c,tx,"SELECT tenant_id,store_id,terminal_id,device_id FROM "+table,ct);if(rows.Count!=1||!Same(rows[0][0],t.TenantId)||!Same(rows[0][1],t.StoreId)||!Same(rows[0][2],t.TerminalId)||!Same(rows[0][3],t.DeviceId))throw new InvalidOperationException("ABANDONMENT_DEVICE_SCOPE_MISMATCH");}
    /// <summary>
    /// Parses the stored text, so case does not matter; null or DBNull becomes an empty string and
    /// never matches.
    /// </summary>
    private static bool Same(object? value,Guid id)=>Guid.TryParse(Convert.ToString(value),out var parsed)&&parsed==id;
    /// <summary>
    /// The hash depends on the exact JSON the serializer produces, which is why PrepareAsync
    /// round-trips requests before anything is hashed.
    /// </summary>
    private static string Hash(SaleAbandonmentRequest r)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r))));
    /// <summary>
    /// Checks sqlite_master for a table of that exact name.
    /// </summary>
    private static async Task<bool> Exists(SqliteConnection c,string table,CancellationToken ct,DbTransaction? tx=null)=>(await Rows(c,tx,"SELECT name FROM sqlite_master WHERE type='table' AND name=$name",ct,("$name",table))).Count==1;

    private static async Task<SqliteConnection> Open(string path,bool write,CancellationToken ct)
    {
        // Pooling is off so each connection is really closed on dispose; read-only mode also stops
        // a missing file from being created.
        var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=write?SqliteOpenMode.ReadWrite:SqliteOpenMode.ReadOnly,Pooling=false}.ToString());
        // Writers use synchronous=FULL for durable commits; readers add query_only; both wait up
        // to 5000 ms on a locked database.
        await c.OpenAsync(ct);await Cmd(c,null,write?"PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;":"PRAGMA query_only=ON; PRAGMA busy_timeout=5000;",ct);return c;
    }

    /// <summary>
    /// Returns the affected row count, which the conflict update requires to be exactly one.
    /// </summary>
    private static async Task<int> Cmd(SqliteConnection c,DbTransaction? tx,string sql,CancellationToken ct,params(string Name,object? Value)[] values)
    {await using var cmd=Command(c,tx,sql,values);return await cmd.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Returns the first row or null; any further rows are read and discarded.
    /// </summary>
    private static async Task<object?[]?> Row(SqliteConnection c,DbTransaction? tx,string sql,CancellationToken ct,params(string Name,object? Value)[] values)=>(await Rows(c,tx,sql,ct,values)).FirstOrDefault();
    /// <summary>
    /// Reads every row fully into memory as raw values, with NULL read as DBNull.
    /// </summary>
    private static async Task<List<object?[]>> Rows(SqliteConnection c,DbTransaction? tx,string sql,CancellationToken ct,params(string Name,object? Value)[] values)
    {await using var cmd=Command(c,tx,sql,values);await using var reader=await cmd.ExecuteReaderAsync(ct);var rows=new List<object?[]>();while(await reader.ReadAsync(ct)){var row=new object?[reader.FieldCount];reader.GetValues(row!);rows.Add(row);}return rows;}
    /// <summary>
    /// Guids are bound as their string form so they compare with the TEXT id columns; null values
    /// are bound as DBNull.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c,DbTransaction? tx,string sql,(string Name,object? Value)[] values){var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction?)tx;cmd.CommandText=sql;foreach(var(n,v) in values)cmd.Parameters.AddWithValue(n,v is Guid g?g.ToString():v??DBNull.Value);return cmd;}
}
