using Jallavan.Application;

namespace Jallavan.M1Qa;

/// <summary>
/// An evidence case for one product. Every value carries its own proof.
/// </summary>
public sealed record Input(IdentityLink Identity, ProductEditorSnapshot Product,
    decimal? Stock, decimal? DrsFee, string? Category, bool? Available, bool? WebshopEnabled,
    string? LegacyImagePath, string? WooProductId, IReadOnlyList<string>? WooCategories,
    Proof? PriceProof, Proof? VatProof, Proof? DrsProof, Proof? StockProof, Proof? MetadataProof,
    string? LegacyImageHash = null, bool ReferenceCoverageConfirmed = false);
