using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Human actor attribution.</summary>
public sealed record LotActor(string Reference, PlatformRole Role);

/// <summary>
/// Sale-capture lot policy command.
/// </summary>
public sealed record ConfigureLotPolicyCommand(
    Guid TenantId,
    LotPolicyScope Scope,
    Guid? StoreId,
    Guid? ProductId,
    long? ExpectedVersion,
    LotPolicyValues Values,
    LotActor Actor,
    string? Reason,
    Guid OperationId);
