/*
 * Delivers one batch of queued offline items per call: it recovers expired leases, claims up to 25
 * items under a two-minute lease, sends each one with its payload and records the outcome. The
 * claims are then released, even on failure, and a semaphore keeps overlapping calls from running
 * at the same time.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class OfflineQueueWorker(
    IOfflineBusinessStore store,
    IOfflineSyncTransport transport,
    IClock clock)
{
    private readonly SemaphoreSlim singleFlight = new(1, 1);

    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        // A zero timeout makes an overlapping call return 0 at once instead of waiting.
        if (!await singleFlight.WaitAsync(0, ct)) return 0;
        IReadOnlyList<OfflineQueueItem> items = [];
        try
        {
            await store.RecoverExpiredLeasesAsync(clock.UtcNow, ct);
            items = await store.ClaimAsync(
                25,
                TimeSpan.FromMinutes(2),
                ct);
            foreach (var item in items)
            {
                OfflineTransportResult result;
                // Network errors and timeouts become RETRY results, but a cancellation from the
                // caller's own token propagates.
                try { result = await transport.DeliverAsync(item, await store.ReadPayloadAsync(item.Id, ct), ct); }
                catch (HttpRequestException)
                {
                    result = new OfflineTransportResult(OfflineDeliveryDisposition.RETRY,
                        "CENTRAL_UNAVAILABLE", item.Id.ToString("N"));
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    result = new OfflineTransportResult(OfflineDeliveryDisposition.RETRY,
                        "CENTRAL_TIMEOUT", item.Id.ToString("N"));
                }
                await store.CompleteAsync(item.Id, result, clock.UtcNow, ct);
            }
            return items.Count;
        }
        finally
        {
            try
            {
                // items starts empty, so a failure before claiming releases nothing;
                // CancellationToken.None lets the release run after cancellation, and the inner
                // finally frees the semaphore even if the release throws.
                await store.ReleaseClaimsAsync(
                    items.Select(x => x.Id).ToArray(),
                    CancellationToken.None);
            }
            finally { singleFlight.Release(); }
        }
    }
}
