/*
 * Three immutable records carry the inputs for scanning a barcode into, committing and cancelling
 * a stocktake session, each keyed by tenant, session and operation identifiers.
 */
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Note defaults to null and can be omitted; every other parameter is required.
/// </summary>
public sealed record ScanStocktakeBarcodeCommand(
    Guid TenantId,
    Guid SessionId,
    string Barcode,
    Guid OperationId,
    string Actor,
    DateTimeOffset CountedAt,
    long ExpectedLineVersion,
    string? Note = null);

/// <summary>
/// Only this record also carries the actor's PlatformRole and an Evidence string.
/// </summary>
public sealed record CommitStocktakeCommand(
    Guid TenantId,
    Guid SessionId,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole,
    long ExpectedSessionVersion,
    string Evidence);

public sealed record CancelStocktakeCommand(
    Guid TenantId,
    Guid SessionId,
    Guid OperationId,
    string Actor,
    long ExpectedSessionVersion);
