/*
 * Checks a server proof that a sale left no recorded sales, payments, receipts or inventory
 * movements, and turns the outcome into a diagnostic record. Check runs its tests in a fixed order
 * and keeps only the first failure, so each later test can assume the earlier ones passed. The
 * rejection exception carries that diagnostic.
 */
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// Pure validation of a PSI-08 server proof against the exact accepted-transfer
/// target, correlation identifier, monotonic age, and clock tolerance.
/// No discard authority is created by this type.
/// </summary>
public static class SaleAbandonmentProofValidation
{
    /// <summary>
    /// A well-formed proof has ValidUntilUtc exactly this far after CheckedAtUtc, and the request
    /// round trip plus the monotonic age must stay under it.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Slack allowed by the timing-consistency, server-ahead and check-before-start tests.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaximumRoundTrip = TimeSpan.FromSeconds(10);

    public static SaleAbandonmentProofDiagnostic Check(
        SaleAbandonmentTarget target,
        SaleAbandonmentServerProof proof,
        Guid requestId,
        DateTimeOffset start,
        DateTimeOffset received,
        TimeSpan roundTrip,
        TimeSpan age)
    {
        // Positive when the server's check time is later than the client's receive time.
        var ahead = proof.CheckedAtUtc - received;
        string? failure = null;

        if (proof.SaleId != target.SaleId
            || proof.OriginalOperationId != target.OriginalOperationId
            || proof.TenantId != target.TenantId
            || proof.StoreId != target.StoreId)
            failure = "SCOPE_MISMATCH";
        else if (requestId == Guid.Empty || proof.ProofRequestId != requestId)
            failure = "INVALID_CORRELATION";
        else if (proof.Sales != 0 || proof.Payments != 0 || proof.Receipts != 0 || proof.InventoryMovements != 0)
            failure = "MISSING_FACT";
        else if (proof.CheckedAtUtc == default
            || string.IsNullOrWhiteSpace(proof.EvidenceReference)
            || proof.ValidUntilUtc is null
            || proof.ValidUntilUtc.Value - proof.CheckedAtUtc != Lifetime)
            failure = "MALFORMED_PROOF";
        else if (roundTrip < TimeSpan.Zero || age < TimeSpan.Zero || roundTrip > MaximumRoundTrip)
            failure = "STALE_PROOF";
        else if ((received - start - roundTrip).Duration() > ClockTolerance)
            failure = "CLOCK_DISCONTINUITY";
        else if (ahead > ClockTolerance)
            failure = "CLOCK_SKEW";
        else if (proof.CheckedAtUtc < start - ClockTolerance || roundTrip + age >= Lifetime)
            failure = "STALE_PROOF";

        // With no failure, Category is "VALID", FailedCheck is "NONE" and FreshnessPassed is true;
        // the target and observed identifiers are recorded either way.
        return new SaleAbandonmentProofDiagnostic(failure ?? "VALID", proof.CheckedAtUtc, proof.ValidUntilUtc,
            start, received, roundTrip.TotalMilliseconds, age.TotalMilliseconds, ahead.TotalMilliseconds,
            ClockTolerance.TotalMilliseconds, requestId, proof.ProofRequestId, failure is null, failure ?? "NONE")
        {
            TargetSaleId = target.SaleId,
            ObservedSaleId = proof.SaleId,
            TargetTenantId = target.TenantId,
            ObservedTenantId = proof.TenantId,
            TargetStoreId = target.StoreId,
            ObservedStoreId = proof.StoreId,
        };
    }
}

/// <summary>Bounded non-PII proof diagnostic. Never carries authentication or request material.</summary>
public sealed record SaleAbandonmentProofDiagnostic(
    string Category,
    DateTimeOffset ServerCheckedAtUtc,
    DateTimeOffset? ServerValidUntilUtc,
    DateTimeOffset RequestStartedAtUtc,
    DateTimeOffset ClientReceivedAtUtc,
    double RoundTripMilliseconds,
    double MonotonicAgeMilliseconds,
    double ServerAheadMilliseconds,
    double ClockToleranceMilliseconds,
    Guid RequestId,
    Guid? ProofRequestId,
    bool FreshnessPassed,
    string FailedCheck)
{
    public Guid? TargetSaleId { get; init; }
    public Guid? ObservedSaleId { get; init; }
    public Guid? TargetTenantId { get; init; }
    public Guid? ObservedTenantId { get; init; }
    public Guid? TargetStoreId { get; init; }
    public Guid? ObservedStoreId { get; init; }
}

public sealed class SaleAbandonmentProofRejectedException : InvalidOperationException
{
    /// <summary>
    /// The message is the fixed prefix followed by the diagnostic's FailedCheck code.
    /// </summary>
    public SaleAbandonmentProofRejectedException(SaleAbandonmentProofDiagnostic diagnostic) : base("SALE_ABANDONMENT_PROOF_REJECTED: " + diagnostic.FailedCheck) { Diagnostic = diagnostic; }
    public SaleAbandonmentProofDiagnostic Diagnostic { get; }
}
