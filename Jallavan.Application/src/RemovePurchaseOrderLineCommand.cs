using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Demande la suppression logique d'une ligne de commande fournisseur brouillon.</summary>
/// <param name="TenantId">Isolation tenant.</param>
/// <param name="PurchaseOrderId">Commande cible.</param>
/// <param name="LineId">Ligne cible distincte du rang de présentation.</param>
/// <param name="ExpectedVersion">Version agrégat attendue.</param>
/// <param name="OperationId">Clé d'idempotence.</param>
/// <param name="Actor">Acteur authentifié.</param>
/// <param name="ActorRole">Rôle global porté par l'API après authentification.</param>
public sealed record RemovePurchaseOrderLineCommand(
    Guid TenantId,
    Guid PurchaseOrderId,
    Guid LineId,
    long ExpectedVersion,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);
