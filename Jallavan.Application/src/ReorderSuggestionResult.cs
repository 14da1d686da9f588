namespace Jallavan.Application;

/// <summary>Final evaluated reorder suggestion for one tenant/store/product.</summary>
public sealed record ReorderSuggestionResult(
    Guid TenantId, Guid StoreId, Guid ProductId, ReorderResultState State,
    EffectiveReorderPolicy Policy, SalesVelocityResult Velocity,
    Domain.InventoryTrackingMode InventoryMode, decimal? OnHand, long? BalanceVersion,
    decimal OnOrder, decimal PreparedOrderQuantity, int? LeadTimeDays,
    int TargetCoverageDays, int? ReorderHorizonDays, decimal ProjectedDemand,
    decimal RawReorderNeed, decimal RawSuggestedMerchandiseQuantity, Guid? SupplierId,
    Guid? MappingId, decimal? PackageMultiplier, decimal? SuggestedSupplierQuantity,
    decimal? SuggestedMerchandiseQuantity, decimal? PackageOvershoot, decimal? DaysOfCover,
    decimal? EffectiveDaysOfCover, ReorderUrgency Urgency, decimal? EstimatedHistoricalPurchaseValue,
    string? EstimatedCurrency, bool EstimatedCostStale,
    IReadOnlyList<ReorderSupplierOption> SupplierAlternatives, IReadOnlyList<string> Limitations,
    string? Explanation, DateTimeOffset EvaluatedAt);
