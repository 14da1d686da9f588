
/*
 * Immutable records that carry the result of comparing two receiving-line costs for a product, a
 * selling price suggested from cost and target margin, and the commands to evaluate or dismiss
 * commercial advisories.
 */
namespace Jallavan.Application;

public sealed record CostChangeResult(
    Guid ProductId,
    Guid OldReceivingLineId,
    Guid NewReceivingLineId,
    decimal OldCost,
    decimal NewCost,
    decimal Delta,
    decimal? Percent,
    Guid OldSupplierId,
    Guid NewSupplierId,
    DateTimeOffset OldObservedAt,
    DateTimeOffset NewObservedAt);

public sealed record SuggestedSellingPriceResult(
    decimal Cost,
    decimal TargetMargin,
    decimal ExactPrice,
    string Currency);

public sealed record EvaluateCommercialAdvisoriesCommand(
    Guid TenantId,
    Guid ProductId,
    Guid? StoreId,
    CommercialActor Actor,
    Guid OperationId);

/// <summary>
/// Reason may be left out, in which case it is null.
/// </summary>
public sealed record DismissCommercialAdvisoryCommand(
    Guid TenantId,
    Guid AdvisoryId,
    CommercialActor Actor,
    Guid OperationId,
    string? Reason = null);
