/*
 * Immutable records describing a tenant's global catalogue distribution outcome, with sequence
 * range, applied and conflict counts, and one versioned product update with optional suggestions
 * and confidence.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record GlobalCatalogueDistributionResult(
    Guid TenantId,long PreviousSequence,long AppliedSequence,
    int AppliedCount,int ConflictCount,bool HasMore);

public sealed record GlobalCatalogueProductUpdate(
    Guid GlobalProductId,
    long ExpectedVersion,
    string CanonicalName,
    decimal Amount,
    string Unit,
    string? Brand,
    string? Manufacturer,
    bool? DrsSuggested,
    bool? AgeRestrictionSuggested,
    decimal Confidence,
    VerificationState Verification,
    Guid OperationId);
