/*
 * Declares immutable command records for a receiving draft's lines, each keyed by tenant, draft
 * and line, with an operation id, actor and role.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record UpdateReceivingLineCommand(Guid TenantId, Guid DraftId, Guid LineId, long ExpectedVersion, ReceivingLineInput Line, Guid OperationId, string Actor, PlatformRole ActorRole);

/// <summary>
/// Carries no expected version, unlike the other two commands; expiry date may be null.
/// </summary>
public sealed record AddDraftLotCommand(Guid TenantId, Guid DraftId, Guid LineId, decimal Quantity, string SupplierLotNumber, DateOnly? ExpiryDate, ReceivingEvidenceProvenance Provenance, Guid OperationId, string Actor, PlatformRole ActorRole);

public sealed record ResolveReceivingLineCommand(Guid TenantId, Guid DraftId, Guid LineId, long ExpectedVersion, bool AcknowledgeCriticalConflict, Guid OperationId, string Actor, PlatformRole ActorRole);
