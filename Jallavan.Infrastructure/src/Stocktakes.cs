/*
 * Two immutable records carry stocktake review data: each line's expected, counted and current
 * quantities with correction and staleness details, and a session bundled with its lines and a
 * replay flag.
 */
using Microsoft.EntityFrameworkCore;

using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record StocktakeLineReview(
    Guid LineId, Guid ProductId, StocktakeLineStatus Status, decimal ExpectedAtCount, decimal? PhysicalCount,
    decimal? Variance, long? AnchorSequence, decimal CurrentBalance, decimal PostCountBusinessEffect,
    bool CorrectionConflict, string? StaleReason, Guid? AdjustmentMovementId);

public sealed record StocktakeResult(
    StocktakeSession Session, IReadOnlyList<StocktakeLineReview> Lines, bool Replayed);
