/*
 * Defines the offline sync vocabulary: connectivity states, delivery dispositions, operation
 * kinds, queue item states and protocol constants. The payload protector takes associated data on
 * both protect and unprotect. The transport delivers a queue item together with its payload as a
 * JSON string.
 */
namespace Jallavan.Application;

public enum OfflineConnectivityState { ONLINE_CAUGHT_UP, ONLINE_SYNCHRONIZING, OFFLINE_LOCAL_OPERATION, OFFLINE_PENDING, AUTHENTICATION_REQUIRED, CONFLICT_ATTENTION, STORAGE_UNAVAILABLE, UPDATE_REQUIRED }
public enum OfflineDeliveryDisposition { ACCEPTED, REPLAYED, RETRY, AUTH_BLOCKED, CONFLICT, REJECTED, PROTOCOL_BLOCKED }
public enum OfflineOperationKind { CASH_SALE, STOCKTAKE_COUNT_ATTEMPT, RECEIVING_DRAFT, STOCK_TRANSFER_DRAFT, EXCHANGE, INVENTORY_ADJUSTMENT }
public enum OfflineQueueState { PENDING, IN_FLIGHT, RETRY_DELAYED, AUTH_BLOCKED, CONFLICT, REJECTED, DEAD_LETTER, ACCEPTED, ABANDONED }
public static class OfflineSyncProtocol
{
    /// <summary>
    /// 128 * 1024 evaluates to 131072 bytes.
    /// </summary>
    public const int MaximumPayloadBytes = 128 * 1024;
    public const string OfflineCashSaleV1 = "OFFLINE_CASH_SALE_V1";
    public const string StocktakeCountAttemptV1 = "STOCKTAKE_COUNT_ATTEMPT_V1";
    public const string OfflineExchangeV1 = "OFFLINE_EXCHANGE_V1";
    /// <summary>
    /// The contract version is 1, which matches the V1 suffix on the three payload type names.
    /// </summary>
    public const int ContractVersion = 1;
}

public interface IOfflinePayloadProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData);
    byte[] Unprotect(ReadOnlySpan<byte> protectedPayload, ReadOnlySpan<byte> associatedData);
}

public interface IOfflineSyncTransport
{
    Task<OfflineTransportResult> DeliverAsync(OfflineQueueItem item, string payloadJson, CancellationToken cancellationToken = default);
}
