/*
 * Immutable records describe a request to map one supplier item code to a product. The optional
 * evidence values are grouped in their own record, which sits inside the command next to the
 * tenant, actor, reason and operation id.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
/// <summary>
/// Every evidence field is optional; Provenance defaults to MANUAL_MANAGER when not supplied.
/// </summary>
public sealed record SupplierMappingEvidence(string? Description = null, string? Barcode = null, decimal? Amount = null, string? Unit = null, bool? Drs = null, Guid? VatClassId = null, string? OrderUnit = null, decimal? PackageMultiplier = null, SupplierMappingProvenance Provenance = SupplierMappingProvenance.MANUAL_MANAGER, string? SourceReference = null);
/// <summary>
/// Evidence is itself a record, so command equality compares its fields by value;
/// EvidenceAndConflicts is a separate, non-nullable string.
/// </summary>
public sealed record CreateSupplierMappingCommand(Guid TenantId, Guid SupplierId, string SupplierItemCode, Guid ProductId, SupplierMappingEvidence Evidence, SupplierActor Actor, string Reason, string EvidenceAndConflicts, Guid OperationId);
