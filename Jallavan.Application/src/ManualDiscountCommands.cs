/*
 * Positional records carrying the inputs for three manual pricing operations on one pricing
 * portion of a cart line: applying a percentage, applying an Akcio promotion, and removing manual
 * pricing.
 */
namespace Jallavan.Application;

public sealed record ApplyManualPercentageCommand(
    Guid TenantId,
    Guid StoreId,
    Guid CartId,
    Guid CartLineId,
    Guid PricingPortionId,
    decimal Percent,
    bool IsCustom,
    long ExpectedCartVersion,
    Guid OperationId,
    CartPricingActor Actor,
    string? Reason = null);

/// <summary>
/// Adds a promotion and its expected version; ReplaceManualPercent defaults to false when omitted.
/// </summary>
public sealed record ApplyManualAkcioCommand(
    Guid TenantId,
    Guid StoreId,
    Guid CartId,
    Guid CartLineId,
    Guid PricingPortionId,
    Guid PromotionId,
    long ExpectedPromotionVersion,
    long ExpectedCartVersion,
    Guid OperationId,
    CartPricingActor Actor,
    bool ReplaceManualPercent = false,
    string? Reason = null);

/// <summary>
/// Carries no discount value, only the portion to clear.
/// </summary>
public sealed record RemoveManualPricingCommand(
    Guid TenantId,
    Guid StoreId,
    Guid CartId,
    Guid CartLineId,
    Guid PricingPortionId,
    long ExpectedCartVersion,
    Guid OperationId,
    CartPricingActor Actor,
    string? Reason = null);
