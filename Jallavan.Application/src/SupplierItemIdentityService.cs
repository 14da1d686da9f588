/*
 * Immutable records: a probe that describes one supplier item, and a scored product candidate that
 * carries lists of evidence and conflicts.
 */
namespace Jallavan.Application;

/// <summary>
/// Only SupplierItemCode is required. Every other attribute defaults to null, except
/// PackageConversionRequired, which defaults to false.
/// </summary>
public sealed record SupplierItemProbe(
    string SupplierItemCode,
    string? Description = null,
    string? Barcode = null,
    decimal? Amount = null,
    string? Unit = null,
    bool? Drs = null,
    Guid? VatClassId = null,
    string? OrderUnit = null,
    decimal? PackageMultiplier = null,
    bool PackageConversionRequired = false);

public sealed record SupplierCandidateConflict(
    string Code,
    SupplierConflictSeverity Severity,
    string Detail);

public sealed record SupplierProductCandidate(
    Guid ProductId,
    decimal Score,
    bool ExactBarcodeMatch,
    IReadOnlyList<CandidateEvidence> Evidence,
    IReadOnlyList<SupplierCandidateConflict> Conflicts);
