
/*
 * Four immutable positional records, each holding the tenant, mapping id, expected version, actor,
 * reason and operation id for one change to a supplier mapping; only update and relink also carry
 * evidence.
 */
namespace Jallavan.Application;

public sealed record UpdateSupplierMappingEvidenceCommand(
    Guid TenantId,
    Guid MappingId,
    long ExpectedVersion,
    SupplierMappingEvidence Evidence,
    SupplierActor Actor,
    string Reason,
    string EvidenceAndConflicts,
    Guid OperationId);

/// <summary>
/// Same fields as the update command, plus NewProductId.
/// </summary>
public sealed record RelinkSupplierMappingCommand(
    Guid TenantId,
    Guid MappingId,
    long ExpectedVersion,
    Guid NewProductId,
    SupplierMappingEvidence Evidence,
    SupplierActor Actor,
    string Reason,
    string EvidenceAndConflicts,
    Guid OperationId);

public sealed record RetireSupplierMappingCommand(
    Guid TenantId,
    Guid MappingId,
    long ExpectedVersion,
    SupplierActor Actor,
    string Reason,
    Guid OperationId);

/// <summary>
/// Its fields match the retire command, yet record equality also compares runtime type, so the two
/// never compare equal.
/// </summary>
public sealed record SetPreferredSupplierMappingCommand(
    Guid TenantId,
    Guid MappingId,
    long ExpectedVersion,
    SupplierActor Actor,
    string Reason,
    Guid OperationId);
