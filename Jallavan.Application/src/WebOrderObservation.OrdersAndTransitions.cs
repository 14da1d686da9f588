namespace Jallavan.Application;

using Jallavan.Domain;

/// <summary>
/// Device-safe canonical web-order facts. Customer/account identifiers and
/// shipping-address values never cross this boundary.
/// </summary>
public sealed record WebOrderObservation(
    Guid OrderId,
    string Number,
    string Currency,
    WebOrderState State,
    WebPaymentState PaymentState,
    long Version,
    DateTimeOffset OccurredAt,
    string? CustomerReference,
    WebOrderFulfilmentObservation Fulfilment,
    IReadOnlyList<WebOrderLineObservation> Lines,
    decimal MerchandiseTotal,
    decimal DrsTotal,
    decimal GrandTotal,
    IReadOnlyList<WebOrderState> AllowedTransitions);

/// <summary>
/// One page of a cursor-paged order list. NextCursor is carried with HasMore so a device can ask
/// for the following page, and ObservedAtUtc records when the snapshot was taken.
/// </summary>
public sealed record WebOrderObservationPage(
    IReadOnlyList<WebOrderObservation> Orders,
    string? NextCursor,
    bool HasMore,
    DateTimeOffset ObservedAtUtc);

/// <summary>
/// One canonical web-order state transition supplied by a device.
/// </summary>
public sealed record DeviceWebOrderTransition(
    Guid OrderId,
    WebOrderState TargetState,
    long ExpectedVersion,
    Guid OperationId,
    DateTimeOffset OccurredAtUtc);
