/*
 * Defines a read port returning one page of stocktake session history, each entry giving
 * reference, type, status, creation time, optional commit time and actor.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface StocktakeOperationalHistoryPort
{
    Task<IReadOnlyList<StocktakeWorkspaceHistory>> GetHistoryAsync(Guid id, int page, int pageSize, CancellationToken ct = default);
}

public sealed record StocktakeWorkspaceHistory(Guid SessionId, string Reference, StocktakeType Type, StocktakeStatus Status, DateTimeOffset CreatedAt, DateTimeOffset? CommittedAt, string Actor);
