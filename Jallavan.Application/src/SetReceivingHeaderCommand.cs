using Jallavan.Domain;

namespace Jallavan.Application;

// ---------------------------------------------------------------------------
//  All writable AuthenticatedPlatformUser (TenantOwner/TenantStaff) actions
//  against a DRAFT receiving document. Every command carries
//  ExpectedVersion + OperationId for optimistic concurrency and idempotency,
//  exactly like every other mutating command in this product. Actor/ActorRole
//  are derived from the verified platform session (see the routes), never
//  from a client-named header, matching the active-context guard contract.
// ---------------------------------------------------------------------------

public sealed record SetReceivingHeaderCommand(
    Guid TenantId,
    Guid DraftId,
    long ExpectedVersion,
    Guid? SupplierId,
    string SourceSupplierText,
    ReceivingDocumentType? DocumentType,
    string RawReference,
    string AcceptedReference,
    DateOnly? DocumentDate,
    DateOnly? ReceivingDate,
    string Currency,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);
