using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Demande l'envoi externe d'une commande fournisseur approuvée.</summary>
/// <param name="TenantId">Isolation tenant.</param>
/// <param name="PurchaseOrderId">Commande cible.</param>
/// <param name="ExpectedVersion">Version attendue.</param>
/// <param name="Channel">Canal d'envoi externe.</param>
/// <param name="OperationId">Clé d'idempotence.</param>
/// <param name="Actor">Acteur authentifié.</param>
/// <param name="ActorRole">Rôle global porté par l'API après authentification.</param>
/// <param name="Evidence">Preuve opaque fournie selon le canal.</param>
public sealed record SubmitPurchaseOrderCommand(
    Guid TenantId,
    Guid PurchaseOrderId,
    long ExpectedVersion,
    PurchaseOrderSubmissionChannel Channel,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole,
    string Evidence);
