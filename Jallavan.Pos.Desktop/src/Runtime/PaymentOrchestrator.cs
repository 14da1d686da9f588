/*
 * Holds at most one open payment preview and confirms it one call at a time. OpenAsync must run
 * before ConfirmAsync, which clears the preview only after the checkout port succeeds.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public sealed class PaymentOrchestrator
{
    private IDesktopCheckoutPort _checkout;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PaymentOrchestrator(IDesktopCheckoutPort checkout)
    {
        _checkout = checkout;
    }

    public PaymentPreview? Preview { get; private set; }
    public bool IsBusy { get; private set; }

    public async Task<PaymentPreview> OpenAsync(Guid cartId, string method, CancellationToken cancellationToken = default)
    {
        // A second open returns the cached preview unchanged, even for a different cart or method,
        // until Cancel or a successful confirm clears it.
        if (Preview is not null)
        {
            return Preview;
        }

        Preview = await _checkout.PreviewAsync(cartId, method, Guid.CreateVersion7(), cancellationToken);
        return Preview;
    }

    public void Cancel()
    {
        if (!IsBusy)
        {
            Preview = null;
        }
    }

    public async Task<PaymentCompletion> ConfirmAsync(string method, decimal received, CancellationToken cancellationToken = default)
    {
        if (Preview is null)
        {
            throw new InvalidOperationException("Payment is not open.");
        }

        // A zero timeout makes this a non-blocking try, so an overlapping confirm fails at once
        // instead of waiting in a queue.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("Payment confirmation already in progress.");
        }

        IsBusy = true;
        try
        {
            var completion = await _checkout.ConfirmAsync(Preview, method, received, cancellationToken);
            Preview = null;
            return completion;
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }
}
