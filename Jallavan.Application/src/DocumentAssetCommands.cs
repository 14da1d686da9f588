using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Commande Application de téléversement d'un actif documentaire. Le <c>StoreId</c> est nullable :
/// <c>null</c> ⇒ propriété du tenant, sinon propriété d'une boutique.
/// </summary>
public sealed record UploadDocumentAssetCommand(
    Guid TenantId,
    Guid? StoreId,
    DocumentAssetKind Kind,
    string Filename,
    string MimeType,
    byte[] Content,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);

/// <summary>
/// Commande Application de purge d'un actif documentaire.
/// </summary>
public sealed record PurgeDocumentAssetCommand(
    Guid TenantId,
    Guid AssetId,
    string Actor,
    PlatformRole ActorRole,
    string Reason);
