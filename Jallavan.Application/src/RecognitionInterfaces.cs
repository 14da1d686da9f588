/*
 * Immutable positional records carry tenant, draft, asset and operation identifiers and the
 * actor's platform role as inputs to recognition and receiving-draft work.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Record equality compares Content by stream reference, not by the bytes it holds.
/// </summary>
public sealed record RecognitionRequest(Guid TenantId, Guid DraftId, Guid AssetId, string MimeType, Stream Content);

public sealed record RunRecognitionCommand(Guid TenantId, Guid DraftId, Guid AssetId, Guid OperationId, PlatformRole ActorRole);
public sealed record ApplyRecognitionCommand(Guid TenantId, Guid JobId, Guid OperationId, string Actor, PlatformRole ActorRole);
public sealed record CreateReceivingDraftCommand(Guid TenantId, Guid StoreId, ReceivingSourceType SourceType, Guid? PrimaryAssetId, Guid OperationId, string Actor, PlatformRole ActorRole);
