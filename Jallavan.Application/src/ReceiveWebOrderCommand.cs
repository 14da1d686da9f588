/*
 * Defines the messages for receiving a web order: a command with tenant, channel, delivery,
 * payment and line data, and a result with the order's state, a replay flag and counts.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Only the last two parameters have defaults, so callers may omit the snapshot and package
/// quantity.
/// </summary>
public sealed record WebOrderLineInput(string ExternalLineId,string Sku,string Name,decimal Quantity,decimal UnitPriceBrutto,decimal VatRate,decimal DrsUnitFee,decimal DrsQuantity,decimal LineTotalBrutto,string RawSnapshot="{}",decimal PackageQuantity=1m);
public sealed record ReceiveWebOrderCommand(Guid TenantId,Guid ChannelId,string DeliveryId,WebDeliverySource Source,string ExternalOrderId,string? ExternalNumber,string Currency,string? CustomerReference,string? DeliverySnapshot,string? PaymentMethod,string? PaymentReference,bool PaymentEvidenceTrusted,DateTimeOffset OccurredAt,IReadOnlyList<WebOrderLineInput> Lines,string RawPayload);
public sealed record WebOrderResult(Guid OrderId,WebOrderState State,bool Replayed,int ReservedLineCount,int ConflictCount);
