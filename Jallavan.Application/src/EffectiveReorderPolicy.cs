/*
 * Holds one set of reorder settings as an immutable positional record, so value equality compares
 * every setting, policy id, MaterialVersion and Provenance.
 */
namespace Jallavan.Application;

/// <summary>
/// The record enforces no rule across its fields, so each of the four policy Guids, LeadTimeDays
/// and the three nullable quantity limits may be null independently.
/// </summary>
public sealed record EffectiveReorderPolicy(
    bool Enabled,
    Jallavan.Domain.ReorderDemandBasis DemandBasis,
    int LookbackDays,
    int MinimumHistoryDays,
    int TargetCoverageDays,
    decimal SafetyStockQuantity,
    int? LeadTimeDays,
    Jallavan.Domain.ReorderPackageRoundingMode PackageRoundingMode,
    decimal MinimumSuggestedMerchandiseQuantity,
    Jallavan.Domain.ReorderSupplierResolutionMode SupplierResolutionMode,
    bool IncludeCurrentIncompleteDay,
    decimal? MinimumSupplierOrderQuantity,
    decimal? SupplierOrderMultiple,
    decimal? MaximumStockQuantity,
    bool AllowFractionalOrderQuantity,
    Guid? TenantPolicyId,
    Guid? StorePolicyId,
    Guid? ProductPolicyId,
    Guid? StoreProductPolicyId,
    long MaterialVersion,
    string Provenance);
