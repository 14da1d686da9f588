/*
 * Tracks print work at two levels: PrintAttempt is one leased claim on a print job against a
 * specific printer target, and PrintMutation records an operation applied to a job. An attempt is
 * created only for the job's current attempt number and target. It then ends in one of three ways:
 * its claimant completes it, its claimant fails it, or any caller expires it once the lease time
 * is reached. A mutation snapshots the job's identifiers and whichever target was most recently in
 * play.
 */
namespace Jallavan.Domain;

public sealed class PrintAttempt : Entity
{
    public string TargetReferenceSnapshot { get; private set; } = "";
    public string Claimant { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private PrintAttempt() { }
    public PrintAttempt(PrintJob job, PrinterTarget target, int attemptNumber, string claimant,
        DateTimeOffset claimedAt, DateTimeOffset leaseExpiresAt)
    {
        // The attempt must mirror the job's current claim: the job is PROCESSING, this is its
        // latest attempt number, and the target is the job's current one. For example,
        // AttemptCount 3 accepts only attemptNumber 3.
        if (job.State != PrintJobState.PROCESSING || attemptNumber != job.AttemptCount ||
            target.Id != job.CurrentTargetId) throw new InvalidOperationException("Print attempt does not match claim.");
        TenantId = job.TenantId; StoreId = job.StoreId; PrintJobId = job.Id; ReceiptId = job.ReceiptId;
        // The target's reference is copied as a string, so the attempt keeps the value it had when
        // claimed.
        PrinterTargetId = target.Id; PrinterRole = target.Role; TargetReferenceSnapshot = target.TargetReference;
        AttemptNumber = attemptNumber; Claimant = Guard.Text(claimant, 200);
        ClaimedAt = Guard.Utc(claimedAt); LeaseExpiresAt = Guard.Utc(leaseExpiresAt);
    }
    public Guid TenantId { get; private set; } public Guid StoreId { get; private set; }
    public Guid PrintJobId { get; private set; } public Guid ReceiptId { get; private set; }
    public Guid PrinterTargetId { get; private set; } public PrinterRole PrinterRole { get; private set; }
    public int AttemptNumber { get; private set; } public PrintAttemptState State { get; private set; }
    public DateTimeOffset ClaimedAt { get; private set; } public DateTimeOffset LeaseExpiresAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; } public DateTimeOffset? FailedAt { get; private set; }
    public string? Error { get; private set; }
    public void Complete(string claimant, DateTimeOffset now) { Validate(claimant, now); State = PrintAttemptState.COMPLETED; CompletedAt = Guard.Utc(now); Touch(); }
    public void Fail(string claimant, DateTimeOffset now, string error) { Validate(claimant, now); State = PrintAttemptState.FAILED; FailedAt = Guard.Utc(now); Error = Guard.Text(error, 2000); Touch(); }

    public void Expire(DateTimeOffset now)
    {
        var t = Guard.Utc(now);
        // Expiry is allowed from the lease time onward, inclusive. An earlier call throws, as does
        // a call on an attempt that has already left PROCESSING.
        if (State != PrintAttemptState.PROCESSING || t < LeaseExpiresAt) throw new InvalidOperationException();
        State = PrintAttemptState.EXPIRED; FailedAt = t; Error = "CLAIM_LEASE_EXPIRED"; Touch();
    }
    private void Validate(string claimant, DateTimeOffset now)
    {
        // Only the same claimant may finish the attempt, while it is PROCESSING and no later than
        // LeaseExpiresAt. At exactly LeaseExpiresAt both this path and Expire are open; whichever
        // runs first leaves PROCESSING, and the other then throws.
        var t = Guard.Utc(now); if (State != PrintAttemptState.PROCESSING || Claimant != claimant || t > LeaseExpiresAt) throw new InvalidOperationException("Active print attempt required.");
    }
}
public sealed class PrintMutation : Entity
{
    public string Actor { get; private set; } = "";
    public string Evidence { get; private set; } = "";
    private PrintMutation() { }
    public PrintMutation(PrintJob job, Guid operationId, PrintMutationKind kind, string actor, string evidence, PrintAttempt? attempt = null)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("Operation ID required.");
        TenantId = job.TenantId; StoreId = job.StoreId; TerminalId = job.TerminalId; ReceiptId = job.ReceiptId; PrintJobId = job.Id;
        PrintAttemptId = attempt?.Id; OperationId = operationId; Kind = kind; Actor = Guard.Text(actor, 200); Evidence = Guard.Text(evidence, 2000);
        // Target snapshots fall back in order: the attempt's target, then the job's current
        // target, then its initial target. With no attempt and no current target, the initial
        // target's id and reference are recorded.
        TargetIdSnapshot = attempt?.PrinterTargetId ?? job.CurrentTargetId ?? job.InitialTargetId;
        TargetReferenceSnapshot = attempt?.TargetReferenceSnapshot ?? job.CurrentTargetReferenceSnapshot ?? job.InitialTargetReferenceSnapshot;
    }
    public Guid TenantId { get; private set; } public Guid StoreId { get; private set; } public Guid TerminalId { get; private set; }
    public Guid ReceiptId { get; private set; } public Guid PrintJobId { get; private set; } public Guid? PrintAttemptId { get; private set; }
    public Guid OperationId { get; private set; } public PrintMutationKind Kind { get; private set; }
    public Guid? TargetIdSnapshot { get; private set; } public string? TargetReferenceSnapshot { get; private set; }
}
