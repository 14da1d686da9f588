/*
 * Declares HitAsync for a single receipt point, AFTER_RECEIPT_PERSISTENCE, along with a
 * cancellation token.
 */
namespace Jallavan.Infrastructure;

public enum ReceiptFailurePoint
{
    AFTER_RECEIPT_PERSISTENCE
}

public interface IReceiptFailureInjector
{
    Task HitAsync(ReceiptFailurePoint point, CancellationToken cancellationToken);
}
