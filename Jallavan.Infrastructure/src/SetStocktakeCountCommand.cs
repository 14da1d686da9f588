/*
 * Immutable record carrying one product's physical count for a stocktake session, with the count
 * time and an expected line version.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record SetStocktakeCountCommand(Guid TenantId, Guid SessionId, Guid ProductId, decimal PhysicalQuantity, Guid OperationId, string Actor, DateTimeOffset CountedAt, long ExpectedLineVersion, string? Note = null);
