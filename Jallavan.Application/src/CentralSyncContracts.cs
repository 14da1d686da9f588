/*
 * Holds the constants of the central sync protocol and the helpers that check requested page sizes
 * and decode pull cursors. It also defines the records for device identity, issued tokens, single
 * change entries and pages of pulled changes.
 */
using System.Text;
namespace Jallavan.Application;

public static class CentralSyncProtocol
{
    public const string ApiVersion = "v1";
    public const string ProtocolVersion = "1";
    public const int DistributedContractVersion = 2;
    public const int DefaultPageSize = 100;
    public const int MaximumPageSize = 200;
    public const int MaximumBootstrapPageSize = 1000;

    /// <summary>
    /// A null request falls back to 100; values outside 1 to 200 throw instead of being clamped.
    /// </summary>
    public static int PageSize(int? requested)
    {
        if (requested is null) return DefaultPageSize;
        if (requested < 1 || requested > MaximumPageSize) throw new ArgumentOutOfRangeException(nameof(requested));
        return requested.Value;
    }

    /// <summary>
    /// Null, empty or whitespace yields 0, the start of the stream; any bad cursor surfaces as
    /// ArgumentException "INVALID_CURSOR".
    /// </summary>
    public static long DecodeCursor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        try
        {
            var raw = Encoding.ASCII.GetString(Convert.FromBase64String(value));
            // The Base64 payload must be ASCII "v1:" plus a non-negative long, so "v1:42" decodes
            // to 42 and "v1:-1" is rejected.
            if (!raw.StartsWith("v1:", StringComparison.Ordinal) || !long.TryParse(raw[3..], out var parsed) || parsed < 0) throw new FormatException();
            return parsed;
        }
        catch { throw new ArgumentException("INVALID_CURSOR"); }
    }

    /// <summary>
    /// Allows up to 1000 per page, but a null request still gets the ordinary default of 100.
    /// </summary>
    public static int BootstrapPageSize(int? requested)
    {
        if (requested is null) return DefaultPageSize;
        if (requested < 1 || requested > MaximumBootstrapPageSize) throw new ArgumentOutOfRangeException(nameof(requested));
        return requested.Value;
    }
}

public sealed record DeviceScope(Guid TenantId, Guid StoreId, Guid TerminalId, Guid DeviceId, Guid CredentialId);

public sealed record DeviceToken(string AccessToken, DateTimeOffset ExpiresAtUtc, string ProtocolVersion, long CheckpointVersion);

public sealed record SyncChangeEnvelope(
    long Sequence,
    string RecordKind,
    Guid EntityId,
    long EntityVersion,
    Guid? OperationId,
    string PayloadJson,
    DateTimeOffset ServerCommittedAtUtc,
    Guid? OriginStoreId = null,
    Guid? OriginTerminalId = null,
    Guid? OriginDeviceId = null,
    DateTimeOffset? BusinessOccurredAtUtc = null,
    IReadOnlyList<Guid>? DependencyOperationIds = null,
    int ContractVersion = 1);

public sealed record SyncPullPage(
    IReadOnlyList<SyncChangeEnvelope> Items,
    string? NextCursor,
    bool HasMore,
    DateTimeOffset ServerTimeUtc,
    bool RequiresResync = false,
    string? MinimumAvailableCursor = null);
