using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// A null Dispositions list leaves per-line handling undecided; OperationId is what lets a repeated
/// request be recognised.
/// </summary>
public sealed record FinalizeReturnCommand(
    ReturnPreparation Preparation,
    Guid OperationId,
    IReadOnlyList<ReturnDispositionDecision>? Dispositions = null);

/// <summary>
/// Replayed is true when the operation id was already processed.
/// </summary>
public sealed record ReturnCommitResult(
    ReturnTransaction Transaction,
    ReturnDocument Document,
    bool Replayed,
    IReadOnlyList<InventoryShortage> Shortages);

/// <summary>
/// Permissive default: every sold product is eligible, and a return is accepted
/// at any time from the moment of the original sale onwards.
/// </summary>
public sealed class DefaultReturnPolicy : IReturnPolicy
{
    public bool IsProductEligible(SaleLine line) => true;

    /// <summary>
    /// The bound is inclusive, so a return stamped at exactly the sale's time is accepted; an
    /// earlier timestamp is rejected.
    /// </summary>
    public bool IsWithinWindow(Sale sale, DateTimeOffset returnAt) => returnAt >= sale.OccurredAt;
}
