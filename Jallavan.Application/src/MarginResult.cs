/*
 * Immutable record holding one product's price, cost and margin figures.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
/// <summary>
/// Cost, profit and margin fields are nullable, while SellingPrice, Currency, CostBasis and State
/// are not.
/// </summary>
public sealed record MarginResult(Guid ProductId,decimal SellingPrice,string Currency,decimal? PurchaseCost,CommercialCostBasis CostBasis,string CostSource,Guid? ReceivingLineId,Guid? SupplierId,DateTimeOffset? ObservedAt,bool UsedFallback,bool Stale,decimal? GrossProfit,decimal? GrossMargin,decimal? TargetMargin,decimal? MarginGap,MarginState State,string? Limitation);
