/*
 * Holds the command records for marking a goods-receiving draft ready, cancelling it and
 * finalizing it, the result and detail records, and role checks. Each command carries tenant,
 * draft, expected version, operation id, actor and actor role. A check throws
 * UnauthorizedAccessException when the role ranks too low.
 */
namespace Jallavan.Application;

using Jallavan.Domain;

public sealed record MarkReceivingReadyCommand(
    Guid TenantId,
    Guid DraftId,
    long ExpectedVersion,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);

public sealed record CancelReceivingDraftCommand(
    Guid TenantId,
    Guid DraftId,
    long ExpectedVersion,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole,
    string Reason);

public sealed record FinalizeReceivingCommand(
    Guid TenantId,
    Guid DraftId,
    long ExpectedVersion,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole,
    string Evidence);

public sealed record FinalizeReceivingResult(
    GoodsReceiving Receiving,
    bool Replayed,
    IReadOnlyList<Guid> InventoryMovementIds,
    IReadOnlyList<Guid> LotIds);

public sealed record ReceivingDetail(
    GoodsReceiving Receiving,
    IReadOnlyList<GoodsReceivingLine> Lines,
    IReadOnlyList<ReceivedLot> Lots);

public static class ReceivingAuthorization
{
    public static void RequireStaff(PlatformRole role)
    {
        // Compares by the PlatformRole enum's underlying values, so STAFF and any higher-valued
        // role pass.
        if (role < PlatformRole.STAFF)
        {
            throw new UnauthorizedAccessException("Staff role or above required.");
        }
    }

    public static void RequireManager(PlatformRole role)
    {
        // As above, MANAGER and any role valued above it pass.
        if (role < PlatformRole.MANAGER)
        {
            throw new UnauthorizedAccessException("Manager role or above required.");
        }
    }
}
