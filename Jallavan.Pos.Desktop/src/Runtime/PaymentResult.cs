/*
 * Carries the checkout port's preview and completion results, and OperationId ties a completion
 * back to its preview.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PaymentPreview(Guid CartId, long CartVersion, decimal Total, string Currency, Guid OperationId, string ReceiptText);
public sealed record PaymentCompletion(Guid OperationId, bool Replayed, string? ReceiptReference);
