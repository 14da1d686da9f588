using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Demande l'approbation d'une commande fournisseur brouillon prête.</summary>
/// <param name="TenantId">Isolation tenant.</param>
/// <param name="PurchaseOrderId">Commande cible.</param>
/// <param name="ExpectedVersion">Version attendue.</param>
/// <param name="OperationId">Clé d'idempotence.</param>
/// <param name="Actor">Acteur authentifié.</param>
/// <param name="ActorRole">Rôle global porté par l'API après authentification.</param>
public sealed record MarkPurchaseOrderReadyCommand(
    Guid TenantId,
    Guid PurchaseOrderId,
    long ExpectedVersion,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);
