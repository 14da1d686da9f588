/*
 * Immutable command records carrying the inputs for drafting a purchase order and for editing an
 * existing order's header, each with an operation id plus the actor and role.
 */
using System;

using Jallavan.Domain;

namespace Jallavan.Application
{
    public sealed record CreatePurchaseOrderDraftCommand(
        Guid TenantId,
        Guid StoreId,
        Guid SupplierId,
        PurchaseOrderSource Source,
        Guid? SourceAdvisoryId,
        string Currency,
        DateOnly? RequestedDeliveryDate,
        string? InternalNote,
        string? SupplierFacingNote,
        Guid OperationId,
        string Actor,
        PlatformRole ActorRole);

    /// <summary>
    /// Targets an existing order by id and expected version, may set a supplier contact, and
    /// carries no source or advisory fields.
    /// </summary>
    public sealed record EditPurchaseOrderHeaderCommand(
        Guid TenantId,
        Guid PurchaseOrderId,
        long ExpectedVersion,
        Guid StoreId,
        Guid SupplierId,
        string Currency,
        DateOnly? RequestedDeliveryDate,
        string? InternalNote,
        string? SupplierFacingNote,
        Guid? SupplierContactId,
        Guid OperationId,
        string Actor,
        PlatformRole ActorRole);
}
