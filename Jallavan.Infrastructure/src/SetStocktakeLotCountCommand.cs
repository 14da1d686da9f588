/*
 * Immutable record carrying a physical count for one product, at lot level, in a stocktake
 * session.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// LotId is nullable beside a separate Unlotted flag; Method defaults to MANUAL_SET and Note to
/// null when omitted.
/// </summary>
public sealed record SetStocktakeLotCountCommand(Guid TenantId, Guid SessionId, Guid ProductId, Guid? LotId, bool Unlotted, decimal PhysicalQuantity, Guid OperationId, string Actor, DateTimeOffset CountedAt, StocktakeCountMethod Method = StocktakeCountMethod.MANUAL_SET, string? Note = null);
