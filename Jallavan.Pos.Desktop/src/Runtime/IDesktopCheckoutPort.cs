/*
 * Checkout contract: preview a cart's payment for a method under an operation id, then confirm
 * that preview with the received amount.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public interface IDesktopCheckoutPort
{
    Task<PaymentPreview> PreviewAsync(Guid cartId, string method, Guid operationId, CancellationToken cancellationToken);
    Task<PaymentCompletion> ConfirmAsync(PaymentPreview preview, string method, decimal received, CancellationToken cancellationToken);
}
