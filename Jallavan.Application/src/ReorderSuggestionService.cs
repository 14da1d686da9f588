/*
 * Declares two immutable records: one holds a product's per-store demand figures, the other a
 * supplier's reorder quantities and cost estimates, each with a list of limitation notes.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Raw and planning demand are separate fields, so both can be reported side by side.
/// </summary>
public sealed record SalesVelocityResult(Guid TenantId, Guid StoreId, Guid ProductId, ReorderDemandBasis DemandBasis,
    DateOnly AnalysisStart, DateOnly AnalysisEndExclusive, int EligibleDemandDays, decimal SoldQuantity,
    decimal ReturnedQuantity, decimal RawNetDemandQuantity, decimal PlanningDemandQuantity,
    decimal AverageDailyDemand, decimal PromotionQuantity, ReorderVelocityState State,
    IReadOnlyList<string> Limitations);

/// <summary>
/// Quantity, package and cost fields are nullable, so an option can be returned without those
/// figures.
/// </summary>
public sealed record ReorderSupplierOption(Guid SupplierId, Guid MappingId, bool Preferred, string? OrderUnit,
    decimal? PackageMultiplier, decimal? SuggestedSupplierQuantity, decimal? SuggestedMerchandiseQuantity,
    decimal? PackageOvershoot, decimal? HistoricalUnitCost, string? Currency, bool HistoricalCostStale,
    decimal? EstimatedPurchaseValue, IReadOnlyList<string> Limitations);
