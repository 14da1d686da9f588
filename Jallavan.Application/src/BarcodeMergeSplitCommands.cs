/*
 * Immutable command records carrying the inputs for linking or unlinking a barcode and for merging
 * products or splitting a merge, each with tenant, actor, reason, operation id and expected
 * version numbers.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record LinkBarcodeCommand(Guid TenantId, Guid ProductId, long ExpectedProductVersion, string Barcode, BarcodeType Type, decimal Multiplier, RecognitionActor Actor, string Reason, string EvidenceAndConflicts, Guid OperationId);
public sealed record UnlinkBarcodeCommand(Guid TenantId, Guid BarcodeId, long ExpectedProductVersion, RecognitionActor Actor, string Reason, Guid OperationId);
public sealed record MergeProductsCommand(Guid TenantId, Guid SourceProductId, long ExpectedSourceVersion, Guid SurvivorProductId, long ExpectedSurvivorVersion, MergeResolvedValues Resolution, RecognitionActor Actor, string Reason, string EvidenceAndConflicts, Guid OperationId);
/// <summary>
/// Identifies the merge only by its relation id rather than by product ids, yet still carries
/// expected versions for both the source and the survivor.
/// </summary>
public sealed record SplitMergeCommand(Guid TenantId, Guid MergeRelationId, long ExpectedSourceVersion, long ExpectedSurvivorVersion, RecognitionActor Actor, string Reason, Guid OperationId);
