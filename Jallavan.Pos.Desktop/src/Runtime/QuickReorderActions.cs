/*
 * Turns quick-operation reorder actions into commands for the reorder participation service. Each
 * command is stamped with the tenant, store, actor and waiting period fixed at construction, and
 * with a new version-7 Guid.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed class QuickReorderActions : IQuickReorderActions
{
    IReorderParticipationService _service;
    Guid _tenantId, _storeId;
    ReorderActor _actor;
    TimeSpan _waitingPeriod;

    public QuickReorderActions(IReorderParticipationService service, Guid tenantId, Guid storeId, ReorderActor actor,
        TimeSpan waitingPeriod)
    {
        _service = service; _tenantId = tenantId; _storeId = storeId; _actor = actor; _waitingPeriod = waitingPeriod;
    }

    public async Task<bool> MarkHandledAsync(Guid productId, decimal recommendedQuantity, CancellationToken ct = default)
    {
        // Success is reported whenever the acknowledgement completes, and a failure surfaces as an
        // exception.
        await _service.AcknowledgeAsync(new AcknowledgeReorderCommand(_tenantId, _storeId, productId, null,
            recommendedQuantity, _waitingPeriod, _actor, Guid.CreateVersion7()), ct);
        return true;
    }

    public async Task<bool> ExcludeAsync(Guid productId, CancellationToken ct = default)
    {
        var result = await _service.SetAsync(new SetReorderParticipationCommand(_tenantId, _storeId, productId, false,
            1L, _actor, "Quick Operations exclusion", Guid.CreateVersion7()), ct);
        // The exclusion counts as successful when the returned result is no longer eligible.
        return !result.Eligible;
    }
}
