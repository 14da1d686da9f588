/*
 * Carries one cash movement's id, type, amount, optional reason and UTC time.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PosCashMovementProjection(
    Guid Id,
    string Type,
    decimal Amount,
    string? Reason,
    DateTimeOffset OccurredAtUtc);
