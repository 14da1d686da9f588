/*
 * Immutable records that model a stocktake session for display: a session holds its lines and each
 * line holds the count attempts recorded against it.
 */
namespace Jallavan.Application;

public sealed record StocktakeWorkspaceSession(
    Guid SessionId,
    long Version,
    string Reference,
    Jallavan.Domain.StocktakeType Type,
    Jallavan.Domain.StocktakeStatus Status,
    int ProductCount,
    int CountedCount,
    int RemainingCount,
    bool CanFinalize,
    IReadOnlyList<StocktakeWorkspaceLine> Lines);

/// <summary>
/// Quantities and variance are nullable, so a line can be carried before it has a count or an
/// expected figure.
/// </summary>
public sealed record StocktakeWorkspaceLine(
    Guid LineId,
    Guid ProductId,
    long Version,
    string ProductName,
    string AmountUnit,
    string Barcode,
    Jallavan.Domain.StocktakeLineStatus Status,
    decimal? PhysicalQuantity,
    decimal? ExpectedQuantity,
    decimal? Variance,
    bool ComparisonVisible,
    IReadOnlyList<StocktakeWorkspaceAttempt> Attempts);

/// <summary>
/// An attempt's PhysicalQuantity is not nullable, so every attempt carries a counted figure.
/// </summary>
public sealed record StocktakeWorkspaceAttempt(
    Guid AttemptId,
    string Actor,
    Jallavan.Domain.StocktakeCountMethod Method,
    decimal PhysicalQuantity,
    DateTimeOffset CountedAt,
    string Barcode,
    string Note);
