/*
 * Runs the abandonment of sales on one device through a SaleAbandonmentCoordinator, re-checking
 * the operator's identity and device scope at several points and sending outcomes to an audit
 * delegate. In the batch path, PrepareBatchAsync builds a plan and stores it. ExecuteBatchAsync
 * then accepts only that stored object with a matching fingerprint, and hands the coordinator
 * callbacks that re-authenticate, mark progress and audit each result. ExecuteAsync abandons in
 * one call and audits COMPLETED or FAILED, while DryRunAsync only asks the coordinator for plans.
 * The semaphore and the stored plan are shared state, and each new preparation discards the
 * previously stored plan.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// Operator-authenticated remediation of abandoned sales on a single device.
///
/// The operator is re-authenticated before and after preparation and again before execution.
/// Every target and the authenticated operator must match the device scope and hold the remediation capability.
/// </summary>
public sealed partial class CanonicalOperatorRemediation : ICanonicalSaleRemediation
{
    private readonly DeviceScope deviceScope;
    private readonly IAuthenticatedOperatorContext operatorContext;
    private readonly SaleAbandonmentCoordinator saleCoordinator;
    /// <summary>
    /// Lets only one of PrepareBatchAsync, ExecuteBatchAsync or ExecuteAsync run at a time, so the
    /// stored plan and its state are not changed concurrently.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Func<RemediationSecurityOutcome, CancellationToken, Task> audit;
    /// <summary>
    /// The only plan ExecuteBatchAsync will accept. It is set at the end of a successful
    /// preparation and cleared at the start of each preparation.
    /// </summary>
    private RemediationBatchPlan? executableBatch;

    public CanonicalOperatorRemediation(DeviceScope device, IAuthenticatedOperatorContext operators,
        SaleAbandonmentCoordinator coordinator,
        Func<RemediationSecurityOutcome, CancellationToken, Task> auditOutcome)
    {
        deviceScope = device;
        operatorContext = operators;
        saleCoordinator = coordinator;
        // Only the audit delegate is null-checked here; the other dependencies are stored as
        // given.
        audit = auditOutcome ?? throw new ArgumentNullException(nameof(auditOutcome));
    }

    /// <summary>Exact-allowlist preparation.</summary>
    public async Task<RemediationBatchPlan> PrepareBatchAsync(Guid batchId,
        IReadOnlyList<RemediationIntent> intents, IReadOnlySet<Guid> exactAllowlist,
        CancellationToken ct = default, IProgress<(int Completed, int Total)>? progress = null)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Cleared first, so a failed preparation leaves nothing executable and a plan returned
            // by an earlier call is no longer accepted.
            executableBatch = null;
            // The set of target sale ids must equal the allowlist exactly. For example, intents
            // for sales A, A and B match {A, B}, but a missing or extra id throws. An empty batch
            // id is also rejected.
            if (batchId == Guid.Empty ||
                !intents.Select(i => i.Target.SaleId).ToHashSet().SetEquals(exactAllowlist))
                throw new InvalidOperationException("ABANDONMENT_EXACT_ALLOWLIST_REQUIRED");
            var actor = await operatorContext.RequireAsync("POS_REMEDIATION", ct);
            var prepared = await saleCoordinator.PrepareAsync(Requests(actor, intents), exactAllowlist, ct, progress);
            // Authenticates again after the coordinator's preparation. The same operator must
            // still be signed in, with at least MinimumReady left before the session expires.
            var current = await operatorContext.RequireAsync("POS_REMEDIATION", ct);
            if (current.OperatorId != actor.OperatorId) throw new UnauthorizedAccessException("REMEDIATION_OPERATOR_CHANGED");
            if (current.ExpiresAtUtc - DateTimeOffset.UtcNow < BatchConfirmationWindow.MinimumReady)
                throw new UnauthorizedAccessException("REMEDIATION_OPERATOR_WINDOW_TOO_SHORT");
            // Checks scope against the freshly authenticated operator, not the one captured before
            // preparation.
            foreach (var p in prepared.Plans) RequireScope(deviceScope, current, p.Request.Target);
            await saleCoordinator.ValidatePreparedAsync(prepared, ct);
            BatchConfirmationWindow.RequireReady(prepared.ProofMetadata);
            // The stored plan and the returned plan are the same reference, which is what
            // ExecuteBatchAsync later compares.
            return executableBatch = new(batchId, actor, deviceScope, prepared, DateTimeOffset.UtcNow);
        }
        finally { gate.Release(); }
    }

    /// <summary>Executes only the same object/fingerprint that was previously presented and confirmed.</summary>
    public async Task<IReadOnlyList<SaleAbandonmentResult>> ExecuteBatchAsync(RemediationBatchPlan plan,
        string confirmedFingerprint, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        bool started = false;
        try
        {
            // Uses reference equality with the stored plan. COMPLETED is allowed so that a
            // repeated call returns the recorded results instead of running the batch again.
            if (!ReferenceEquals(plan, executableBatch) || confirmedFingerprint != plan.PlanFingerprint ||
                plan.State is not ("READY" or "COMPLETED"))
                throw new InvalidOperationException("ABANDONMENT_FROZEN_CONFIRMATION_REQUIRED");
            // Passed to the coordinator as its re-check callback. It requires the plan's operator
            // and checks device scope for every intent.
            async Task Require(CancellationToken cancellation)
            {
                var current = await operatorContext.RequireAsync("POS_REMEDIATION", cancellation);
                if (current.OperatorId != plan.OperatorId) throw new UnauthorizedAccessException("REMEDIATION_OPERATOR_CHANGED");
                foreach (var p in plan.Intents) RequireScope(deviceScope, current, p.Target);
            }
            // Records each result in the plan, then audits a BATCH_PROGRESS checkpoint, so the
            // audit trail shows how far a batch got.
            async Task Add(SaleAbandonmentResult member, CancellationToken cancellation)
            {
                plan.Results.Add(member);
                await audit(new RemediationSecurityOutcome(deviceScope, plan.OperatorId, plan.Intents,
                    "BATCH_PROGRESS", null, Batch: plan.Checkpoint()), cancellation);
            }
            void Active(Guid id) => plan.ActiveSaleId = id;
            await Require(ct);
            // Runs after Require, so even replaying a completed plan needs the same authorized
            // operator.
            if (plan.State == "COMPLETED") return plan.Completed;
            // The coordinator's last step before execution. It sets started, which means any later
            // failure is reported as PARTIAL rather than INVALID.
            async Task Final(CancellationToken cancellation)
            {
                await Require(cancellation);
                await saleCoordinator.ValidatePreparedAsync(plan.Prepared, cancellation);
                plan.State = "EXECUTING";
                started = true;
                await audit(new RemediationSecurityOutcome(deviceScope, plan.OperatorId, plan.Intents,
                    "BATCH_CONFIRMED", null, Batch: plan.Checkpoint()), cancellation);
            }
            var result = await saleCoordinator.ExecutePreparedAsync(plan.Prepared, ct, Require, Final, Add, Active);
            plan.State = "COMPLETED";
            await audit(new RemediationSecurityOutcome(deviceScope, plan.OperatorId, plan.Intents,
                "COMPLETED", null, Batch: plan.Checkpoint()), ct);
            return result;
        }
        catch (Exception ex)
        {
            // After Final, the plan becomes PARTIAL and is audited with CancellationToken.None, so
            // a cancelled token cannot suppress the record. Before Final, the current plan becomes
            // INVALID, and that state fails the READY/COMPLETED check on any retry.
            if (started)
            {
                plan.State = "PARTIAL";
                await audit(new RemediationSecurityOutcome(deviceScope, plan.OperatorId, plan.Intents,
                    "BATCH_PARTIAL", ex is UnauthorizedAccessException ? "AUTHORIZATION_DENIED" :
                    "CANONICAL_REMEDIATION_FAILED", (ex as SaleAbandonmentProofRejectedException)?.Diagnostic,
                    plan.Checkpoint()), CancellationToken.None);
            }
            else if (ReferenceEquals(plan, executableBatch)) plan.State = "INVALID";
            throw;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Both the operator and the target must match the device's tenant, store, terminal and device
    /// ids. The operator id must be non-empty and the operator must hold POS_REMEDIATION. Every
    /// mismatch raises the same error code.
    /// </summary>
    public static void RequireScope(DeviceScope d, AuthenticatedOperator a, SaleAbandonmentTarget t)
    {
        if (a.OperatorId == Guid.Empty ||
            a.TenantId != d.TenantId || a.StoreId != d.StoreId ||
            a.TerminalId != d.TerminalId || a.DeviceId != d.DeviceId ||
            t.TenantId != d.TenantId || t.StoreId != d.StoreId ||
            t.TerminalId != d.TerminalId || t.DeviceId != d.DeviceId ||
            !a.Capabilities.Contains("POS_REMEDIATION"))
            throw new UnauthorizedAccessException("REMEDIATION_AUTHENTICATED_SCOPE_REQUIRED");
    }

    private IReadOnlyList<SaleAbandonmentRequest> Requests(AuthenticatedOperator a,
        IReadOnlyList<RemediationIntent> intents)
    {
        foreach (var item in intents) RequireScope(deviceScope, a, item.Target);
        // Serializes the operator's identity and scope ids once. The same string is attached to
        // every request in the call.
        var attribution = JsonSerializer.Serialize(new { a.OperatorId, a.TenantId, a.StoreId, a.TerminalId, a.DeviceId });
        return intents.Select(i => new SaleAbandonmentRequest(i.OperationId, i.Target,
            i.Disposition, i.Reason, i.EvidenceReference, attribution, i.OperatorAttestation)).ToArray();
    }

    /// <summary>
    /// Does not take the gate and writes no audit record. It only returns the coordinator's plans
    /// for the scoped requests.
    /// </summary>
    public async Task<IReadOnlyList<SaleAbandonmentPlan>> DryRunAsync(
        IReadOnlyList<RemediationIntent> intents, IReadOnlySet<Guid> allowlist, CancellationToken ct = default)
    {
        var actor = await operatorContext.RequireAsync("POS_REMEDIATION", ct);
        return await saleCoordinator.DryRunAsync(Requests(actor, intents), allowlist, ct);
    }

    public async Task<IReadOnlyList<SaleAbandonmentResult>> ExecuteAsync(
        IReadOnlyList<RemediationIntent> intents, IReadOnlySet<Guid> allowlist, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        AuthenticatedOperator? actor = null;
        try
        {
            // actor is declared outside the try so the catch can audit a null operator id when
            // authentication itself fails.
            actor = await operatorContext.RequireAsync("POS_REMEDIATION", ct);
            var results = await saleCoordinator.AbandonAsync(Requests(actor, intents), allowlist, ct,
                async cancellation =>
                {
                    var current = await operatorContext.RequireAsync("POS_REMEDIATION", cancellation);
                    if (current.OperatorId != actor!.OperatorId)
                        throw new UnauthorizedAccessException("REMEDIATION_OPERATOR_CHANGED");
                    foreach (var item in intents) RequireScope(deviceScope, current, item.Target);
                });
            await audit(new RemediationSecurityOutcome(deviceScope, actor.OperatorId, intents, "COMPLETED", null), ct);
            return results;
        }
        catch (Exception ex)
        {
            // An InvalidOperationException message is kept only if it has at most 128 characters,
            // all of them A–Z, 0–9 or underscore. For example,
            // "ABANDONMENT_EXACT_ALLOWLIST_REQUIRED" is kept, while a message containing spaces
            // becomes CANONICAL_REMEDIATION_FAILED.
            await audit(new RemediationSecurityOutcome(deviceScope, actor?.OperatorId, intents, "FAILED",
                ex is UnauthorizedAccessException ? "AUTHORIZATION_DENIED" :
                ex is OperationCanceledException ? "CANCELLED" :
                ex is InvalidOperationException && ex.Message.Length <= 128 &&
                    ex.Message.All(c => (c is >= 'A' and <= 'Z') || c is >= '0' and <= '9' or '_') ? ex.Message :
                "CANONICAL_REMEDIATION_FAILED",
                (ex as SaleAbandonmentProofRejectedException)?.Diagnostic), CancellationToken.None);
            // The audit record is written first, then the original exception is rethrown unchanged
            // to the caller.
            throw;
        }
        finally { gate.Release(); }
    }
}

/// <summary>
/// Audit payload. Batch is set only by the batch path, and ProofDiagnostic only when a
/// SaleAbandonmentProofRejectedException caused the failure.
/// </summary>
public sealed record RemediationSecurityOutcome(DeviceScope Device, Guid? OperatorId,
    IReadOnlyList<RemediationIntent> Intents, string Result, string? FailureReason,
    SaleAbandonmentProofDiagnostic? ProofDiagnostic = null,
    RemediationBatchCheckpoint? Batch = null);
