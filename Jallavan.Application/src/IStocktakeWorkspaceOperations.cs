/*
 * Declares the stocktake workspace lifecycle for a context. A session is created over a set of
 * products, counts are recorded by product id or by barcode, and the session is then reviewed,
 * finalized with evidence or cancelled. Paged history and access checks are also available. Count
 * calls name an expected line version, while review, finalize and cancel name an expected session
 * version, and most writes carry an operation id.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IStocktakeWorkspaceOperations
{
    Task<StocktakeWorkspaceSession> CreateAsync(StocktakeWorkspaceContext context, StocktakeType type, IReadOnlyCollection<Guid> productIds, Guid operationId, string? note = null, CancellationToken ct = default);
    Task<StocktakeWorkspaceSession> GetAsync(StocktakeWorkspaceContext context, Guid sessionId, CancellationToken ct = default);
    /// <summary>
    /// The physical quantity is a decimal, so fractional counts can be passed.
    /// </summary>
    Task<StocktakeWorkspaceSession> SetCountAsync(StocktakeWorkspaceContext context, Guid sessionId, Guid productId, decimal physicalQuantity, long expectedLineVersion, Guid operationId, string? note = null, CancellationToken ct = default);
    Task<StocktakeWorkspaceSession> ScanAsync(StocktakeWorkspaceContext context, Guid sessionId, string barcode, long expectedLineVersion, Guid operationId, string? note = null, CancellationToken ct = default);
    Task<StocktakeWorkspaceSession> ReviewAsync(StocktakeWorkspaceContext context, Guid sessionId, long expectedSessionVersion, CancellationToken ct = default);
    Task<StocktakeWorkspaceSession> FinalizeAsync(StocktakeWorkspaceContext context, Guid sessionId, long expectedSessionVersion, Guid operationId, string evidence, CancellationToken ct = default);
    Task<StocktakeWorkspaceSession> CancelAsync(StocktakeWorkspaceContext context, Guid sessionId, long expectedSessionVersion, Guid operationId, CancellationToken ct = default);
    /// <summary>
    /// History is paged by skip and take offsets, not by a cursor.
    /// </summary>
    Task<IReadOnlyList<StocktakeWorkspaceHistory>> HistoryAsync(StocktakeWorkspaceContext context, int skip, int take, CancellationToken ct = default);
    Task<StocktakeAccess> AccessAsync(StocktakeWorkspaceContext context, string capability, CancellationToken ct = default);
}
