/*
 * Immutable reservation request carrying ids, a requested quantity, and expected promotion and
 * cart versions; Actor defaults to "system" when omitted.
 */
namespace Jallavan.Infrastructure;

public sealed record PromotionReserveCommand(
    Guid TenantId,
    Guid PromotionId,
    Guid CartId,
    Guid CartLineId,
    decimal RequestedQuantity,
    Guid OperationId,
    long ExpectedPromotionVersion,
    long ExpectedCartVersion,
    bool AuthoritativeAccess,
    string Actor = "system");
