using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Demande la mise à jour des métadonnées opérationnelles d'une commande fournisseur brouillon.</summary>
/// <param name="TenantId">Isolation tenant.</param>
/// <param name="PurchaseOrderId">Commande cible.</param>
/// <param name="ExpectedVersion">Version attendue.</param>
/// <param name="SupplierExternalReference">Référence externe fournisseur optionnelle.</param>
/// <param name="ExpectedDeliveryDate">Livraison attendue optionnelle.</param>
/// <param name="InternalNote">Note interne optionnelle.</param>
/// <param name="OperationId">Clé d'idempotence.</param>
/// <param name="Actor">Acteur authentifié.</param>
/// <param name="ActorRole">Rôle global porté par l'API après authentification.</param>
public sealed record UpdatePurchaseOrderOperationalCommand(
    Guid TenantId,
    Guid PurchaseOrderId,
    long ExpectedVersion,
    string? SupplierExternalReference,
    DateOnly? ExpectedDeliveryDate,
    string? InternalNote,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);
