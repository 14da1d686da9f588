/*
 * Immutable positional record bundling the inputs for creating a stocktake session; Note defaults
 * to null when omitted.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record CreateStocktakeCommand(Guid TenantId, Guid StoreId, StocktakeType Type, IReadOnlyCollection<Guid> ProductIds, Guid OperationId, string Actor, string? Note = null);
