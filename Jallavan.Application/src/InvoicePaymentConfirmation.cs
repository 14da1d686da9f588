/*
 * Holds a payment request against an invoice operation and a receipt that wraps it with a device
 * and recording time.
 */
using System.Text.Json.Serialization;

namespace Jallavan.Application;

public sealed record InvoicePaymentConfirmation(Guid OperationId,Guid InvoiceOperation,decimal Amount,DateOnly PaidOn,string Actor);
/// <summary>
/// ProviderState is left out of the JSON while it is null.
/// </summary>
public sealed record InvoicePaymentReceipt(InvoicePaymentConfirmation Request,Guid DeviceId,DateTimeOffset RecordedAtUtc)
{ [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? ProviderState { get; init; } }
