namespace Jallavan.Application;

/// <summary>
/// Immutable projection of a tenant product (or a global template) handed to the recognition
/// engine. Keeping this shape persistence-free lets the engine stay testable without a database.
/// </summary>
public sealed record CandidateSnapshot(
    Guid ProductId,
    Guid TenantId,
    string Name,
    decimal Amount,
    string Unit,
    string Brand,
    string Manufacturer,
    bool DrsApplicable,
    bool AgeRestricted,
    Guid? TaxClassId,
    IReadOnlyList<decimal> PackageMultipliers,
    Guid? GlobalProductId,
    long Version);

/// <summary>
/// One ranked candidate plus the per-field evidence that produced its score. The evidence is kept
/// explicit so the UI can show *why* something was matched.
/// </summary>
public sealed record CandidateScore(
    CandidateSnapshot Candidate,
    decimal Score,
    IReadOnlyList<CandidateEvidence> Evidence);

/// <summary>
/// The values a global template suggests when the user chooses the "new product" path, i.e. a new
/// tenant product is created as a *copy* of the global template.
/// </summary>
public sealed record GlobalPrefill(
    Guid GlobalProductId,
    string Name,
    decimal Amount,
    string Unit,
    string Brand,
    string Manufacturer,
    bool? DrsSuggested,
    bool? AgeRestrictionSuggested,
    decimal Confidence,
    int SupportCount);

/// <summary>
/// Outcome of a recognition attempt: either an existing tenant match, or fresh prefill material for
/// the "new product" path (copied from a global template), and always the ranked shortlists.
/// </summary>
public sealed record RecognitionResult(
    RecognitionKind Kind,
    Guid? TenantProductId,
    bool NewForTenant,
    IReadOnlyList<GlobalPrefill> GlobalCandidates,
    IReadOnlyList<CandidateScore> TenantCandidates);
