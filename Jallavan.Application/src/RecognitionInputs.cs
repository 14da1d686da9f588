/*
 * Immutable records that carry recognition inputs: who acts and with which role, evidence items
 * with their disposition and criticality, and product attributes, most of them nullable.
 */
namespace Jallavan.Application;

public sealed record RecognitionActor(string Reference, Jallavan.Domain.PlatformRole Role);
public sealed record CandidateEvidence(string Code, EvidenceDisposition Disposition, bool Critical, string Detail);

public sealed record ProductProbe(string Name, decimal? Amount, string? Unit, string? Brand, string? Manufacturer, bool? DrsApplicable, bool? AgeRestricted, Guid? TaxClassId, decimal? PackageMultiplier, Guid? GlobalProductId);
