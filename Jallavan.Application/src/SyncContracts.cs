/*
 * Immutable records for two exchanges: pushing a mutation with an expected checkpoint version and
 * receiving its outcome, cursor and new checkpoint, and paging through bootstrap items with a
 * next-page token and completion flag.
 */
namespace Jallavan.Application;

/// <summary>
/// Callers that omit the trailing arguments get no dependencies, no business time and contract
/// version 1.
/// </summary>
public sealed record SyncPushCommand(
    Guid OperationId,
    string MutationKind,
    string PayloadJson,
    long ExpectedCheckpointVersion,
    IReadOnlyList<Guid>? DependencyOperationIds = null,
    DateTimeOffset? BusinessOccurredAtUtc = null,
    int ContractVersion = 1);

public sealed record SyncPushResult(
    Guid OperationId,
    string Outcome,
    string? ErrorCode,
    string Cursor,
    long CheckpointVersion,
    DateTimeOffset ServerCommittedAtUtc);

public sealed record BootstrapItem(
    string RecordKind,
    Guid EntityId,
    long EntityVersion,
    string PayloadJson);

/// <summary>
/// TotalItems is 0 unless the caller sets it.
/// </summary>
public sealed record BootstrapPage(
    IReadOnlyList<BootstrapItem> Items,
    string? NextPageToken,
    bool Complete,
    string? ResumeCursor,
    DateTimeOffset ServerTimeUtc,
    int TotalItems = 0);
