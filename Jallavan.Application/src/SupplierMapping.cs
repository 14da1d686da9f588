/*
 * Positional records, compared by value, that hold results: candidate and conflict lists for one
 * supplier item code, a receiving resolution, and one history entry with its validity window and
 * replacement links.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record SupplierMappingAnalysis(
    Guid SupplierId,
    string SupplierItemCode,
    Guid? CurrentMappingId,
    Guid? CurrentProductId,
    IReadOnlyList<SupplierProductCandidate> TenantCandidates,
    IReadOnlyList<GlobalPrefill> GlobalCandidates,
    IReadOnlyList<SupplierCandidateConflict> Conflicts,
    bool RequiresReview);

/// <summary>
/// Apart from State, the supplier key and Conflicts, every field is nullable, so a resolution can
/// be built without any mapping details.
/// </summary>
public sealed record ReceivingMappingResolution(
    ReceivingMappingState State,
    Guid SupplierId,
    string SupplierItemCode,
    Guid? MappingId,
    long? MappingVersion,
    Guid? HistoricalProductId,
    Guid? OperationalProductId,
    decimal? PackageMultiplier,
    string? OrderUnit,
    IReadOnlyList<SupplierCandidateConflict> Conflicts);

public sealed record SupplierMappingHistoryItem(
    Guid MappingId,
    Guid ProductId,
    SupplierMappingStatus Status,
    DateTimeOffset ValidFrom,
    DateTimeOffset? ValidUntil,
    Guid? ReplacesMappingId,
    Guid? ReplacedByMappingId,
    bool IsPreferred,
    long Version);
