/*
 * Immutable catalog import request: catalog and stock paths, their hash strings, scoping ids,
 * actor and effective time.
 */
using System;

namespace Jallavan.Application;

public sealed record ImportJalnoVexTesterCatalogCommand(
    Guid TenantId,
    Guid StoreId,
    string CatalogPath,
    string StockPath,
    string CatalogSha256,
    string StockSha256,
    Guid OperationId,
    string Actor,
    DateTimeOffset EffectiveAt);
