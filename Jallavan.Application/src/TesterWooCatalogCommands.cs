using System.Security.Cryptography;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Operator entry for Tester-only catalog bootstrap before exact WooCommerce identity is confirmed.</summary>
public sealed record BootstrapTesterWooProductCommand(
    string BaseUrl,
    string ApiSecretReference,
    string ProductName,
    string Sku,
    string CategoryName,
    string CategorySlug,
    string SubcategoryName,
    string SubcategorySlug,
    decimal PriceBrutto,
    decimal StockQuantity,
    bool WebshopEnabled = false,
    bool AgeRestricted = false,
    decimal DrsFee = 0,
    string? ImageReference = null);

/// <summary>External WooCommerce identities returned after a Tester-only bootstrap mutation.</summary>
public sealed record BootstrapTesterWooProductResult(
    long ProductId,
    long CategoryId,
    long SubcategoryId,
    string Sku,
    bool Replayed);

/// <summary>
/// Operator request to reconcile the Tester WooCommerce catalog with the store's own products for
/// one tenant and sales channel. Unlike the bootstrap command, it carries no base URL or API secret
/// reference, only identifiers. OperationId names this run and Actor records who asked for it; both
/// are plain values with no checks in this record.
/// </summary>
public sealed record ReconcileTesterWooCatalogCommand(
    Guid TenantId,
    Guid ChannelId,
    Guid OperationId,
    string Actor);

/// <summary>Fingerprint-bound summary; read-only preview records no reconciliation lifecycle mutation.</summary>
public sealed record TesterWooCatalogReconciliationPreview(
    string RequestFingerprint,
    int WooProductCount,
    int ExactLinkCount,
    int AlreadyLinkedCount,
    int UnmatchedWooCount,
    int ConflictCount,
    bool MutatesTesterDatabase = false,
    bool MutatesProduction = false);
