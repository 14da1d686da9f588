using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Command to add a generic line to a cart.
/// </summary>
public sealed record AddGenericCartLineCommand(
    Guid TenantId,
    Guid CartId,
    Guid CategoryId,
    decimal PriceBrutto,
    Guid OperationId,
    long ExpectedCartVersion,
    PlatformRole ActorRole,
    string Actor,
    decimal Quantity = 1m);
