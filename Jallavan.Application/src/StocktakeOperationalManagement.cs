/*
 * Declares stocktake contracts for paged history read on an actor's behalf, capability checks per
 * actor, and recording workspace mutations.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface StocktakeOperationalHistoryService
{
    Task<IReadOnlyList<StocktakeWorkspaceHistory>> HistoryAsync(Guid id, int page, int pageSize, string actor, CancellationToken ct);
}

public interface StocktakeOperationalAuthorization
{
    Task<StocktakeAccess> RequireCapabilityAsync(Guid id, string capability, StocktakeActor actor, CancellationToken ct);
}

public interface StocktakeWorkspaceMutationLimiter
{
    Task RecordAsync(Guid id, StocktakeActor actor, CancellationToken ct);
}

/// <summary>
/// Pairs the granted flag with the capability key and a reason, so a check can report a denial as
/// data.
/// </summary>
public sealed record StocktakeAccess(bool Granted, string CapabilityKey, string Reason);
