/*
 * Defines immutable records that carry receiving data: the tenant, store and acting user of a
 * session, the draft being received, its lines, and the result of a scan.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record PurchasingSessionContext(
    Guid TenantId,
    Guid StoreId,
    string Actor,
    PlatformRole ActorRole);

public sealed record PurchasingReceivingDraft(
    Guid DraftId,
    long Version,
    Guid SupplierId);

public sealed record PurchasingReceivingLine(
    Guid LineId,
    long Version,
    Guid ProductId,
    string Barcode,
    string SupplierItemCode,
    string ProductName,
    string AmountUnit,
    decimal Ordered,
    decimal PreviouslyReceived,
    decimal ReceiveNow,
    decimal? PurchaseCostBrutto,
    bool Drs,
    decimal AddedQuantity);

/// <summary>
/// Draft and Line are nullable, so a result may carry only a State and a Message.
/// </summary>
public sealed record PurchasingScanResult(
    PurchasingScanState State,
    PurchasingReceivingDraft? Draft,
    PurchasingReceivingLine? Line,
    string Message);
