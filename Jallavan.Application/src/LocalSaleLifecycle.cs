/*
 * Encodes the sale and outbox states as string checks: which are known, finished, retryable or
 * still need syncing, and which stop a cash session closing or a sale being abandoned.
 * SaleAbandonmentTarget records a sale's identifiers, expected states and fingerprints for
 * abandonment.
 */
using System.Text.Json.Serialization;
using Jallavan.Domain;

namespace Jallavan.Application;

public static class LocalSaleLifecycle
{
    public const string Abandoned = "ABANDONED";

    public static bool IsKnown(string state) => state is
        "PENDING" or "IN_FLIGHT" or "ABANDONED" or "RETRY_DELAYED" or "AUTH_BLOCKED"
        or "CONFLICT" or "REJECTED" or "ACCEPTED" or "DEAD_LETTER";

    public static bool HasServerAcceptance(string state) => state is "ACCEPTED";
    public static bool IsResolved(string state) => state is "ACCEPTED" or "ABANDONED";
    public static bool IsTerminal(string state) => state is "ACCEPTED" or "ABANDONED" or "REJECTED" or "DEAD_LETTER" or "CONFLICT";
    public static bool IsRetryable(string state) => state is "PENDING" or "RETRY_DELAYED";

    /// <summary>
    /// Only an accepted sale never blocks. An abandoned one stops blocking once remediation is
    /// complete, and every other state, unknown strings included, blocks.
    /// </summary>
    public static bool BlocksCashSessionClose(string state, bool remediationComplete = false) =>
        !HasServerAcceptance(state) && !(state == Abandoned && remediationComplete);
    public static bool RequiresSync(string state) =>
        state is "PENDING" or "IN_FLIGHT" or "RETRY_DELAYED" or "AUTH_BLOCKED";

    public static bool HasReadinessBlocker(OfflineQueueSummary summary) => summary.Pending
        + summary.RetryDelayed + summary.AuthBlocked + summary.Conflicts + summary.Rejected
        + summary.RemediationBlocked > 0;

    /// <summary>
    /// Both sides must hold, so a sale whose outbox is IN_FLIGHT can never be abandoned.
    /// </summary>
    public static bool CanAbandon(string sale, string outbox) =>
        sale is "PENDING" or "CONFLICT" or "REJECTED" or "DEAD_LETTER"
        && outbox is "REJECTED" or "CONFLICT" or "DEAD_LETTER";
}

/// <summary>
/// Deserializing JSON with any undeclared property throws, and ProofRequestId is left out of
/// written JSON when null.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record SaleAbandonmentTarget(
    Guid SaleId, Guid OriginalOperationId, Guid TenantId, Guid StoreId, Guid TerminalId,
    Guid DeviceId, string ExpectedSaleState, string ExpectedOutboxState,
    string RequestFingerprint, IReadOnlyList<Guid> ConflictIds, string OutboxFingerprint)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ProofRequestId { get; init; }
}
