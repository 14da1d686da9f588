/*
 * Contract for asynchronously delivering one queued offline item with its JSON payload text,
 * returning a transport result.
 */
namespace Jallavan.Application;

public interface IOfflineSyncTransport
{
    Task<OfflineTransportResult> DeliverAsync(OfflineQueueItem item, string payloadJson, CancellationToken cancellationToken = default);
}
