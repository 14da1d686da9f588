/*
 * Immutable data for adding or updating a purchase order line; both commands carry the same line
 * input, scoped by tenant and order and tagged with an operation id and the acting user's name and
 * role.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record PurchaseOrderLineInput(
    Guid MappingId,
    decimal SupplierOrderQuantity,
    string SupplierOrderUnit,
    decimal? PackageMultiplier,
    decimal OrderedMerchandiseQuantity,
    decimal? ExpectedNetUnit,
    decimal? ExpectedVatRate,
    decimal? ExpectedBruttoUnit,
    ExpectedPriceSource PriceSource,
    Guid? PriceSourceReceivingLineId,
    DateTimeOffset? PriceObservedAt,
    string PriceFreshness,
    bool? ExpectedDrs,
    string Note);

public sealed record AddPurchaseOrderLineCommand(
    Guid TenantId,
    Guid PurchaseOrderId,
    PurchaseOrderLineInput Line,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);

/// <summary>
/// Unlike the add command, it names an existing line and carries the version the caller expects it
/// to have.
/// </summary>
public sealed record UpdatePurchaseOrderLineCommand(
    Guid TenantId,
    Guid PurchaseOrderId,
    Guid LineId,
    long ExpectedVersion,
    PurchaseOrderLineInput Line,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);
