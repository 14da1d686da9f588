/*
 * Declares the shared vocabulary for offline sync: the kinds of queued operations, the states a
 * queue item can hold, the outcomes a single delivery can report, and the device's connectivity
 * states, plus protocol constants. Nothing here holds logic; only values are declared.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavan.Application;

public enum OfflineOperationKind { CASH_SALE, STOCKTAKE_COUNT_ATTEMPT, RECEIVING_DRAFT, STOCK_TRANSFER_DRAFT }
public enum OfflineQueueState
{
    PENDING,
    IN_FLIGHT,
    RETRY_DELAYED,
    AUTH_BLOCKED,
    CONFLICT,
    REJECTED,
    DEAD_LETTER,
    ACCEPTED,
    ABANDONED
}
/// <summary>
/// Delivery outcomes are a separate set from queue states: REPLAYED and PROTOCOL_BLOCKED have no
/// same-named queue state, and RETRY differs from RETRY_DELAYED.
/// </summary>
public enum OfflineDeliveryDisposition { ACCEPTED, REPLAYED, RETRY, AUTH_BLOCKED, CONFLICT, REJECTED, PROTOCOL_BLOCKED }
public enum OfflineConnectivityState
{
    ONLINE_CAUGHT_UP,
    ONLINE_SYNCHRONIZING,
    OFFLINE_LOCAL_OPERATION,
    OFFLINE_PENDING,
    AUTHENTICATION_REQUIRED,
    CONFLICT_ATTENTION,
    STORAGE_UNAVAILABLE,
    UPDATE_REQUIRED
}

public static class OfflineSyncProtocol
{
    public const string OfflineCashSaleV1 = "OFFLINE_CASH_SALE_V1";
    public const string StocktakeCountAttemptV1 = "STOCKTAKE_COUNT_ATTEMPT_V1";
    public const int ContractVersion = 1;
    /// <summary>
    /// 128 * 1024 gives a payload ceiling of 131,072 bytes.
    /// </summary>
    public const int MaximumPayloadBytes = 128 * 1024;
}
