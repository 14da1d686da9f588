using System;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Command to create an inventory-policy version for a scope.
/// </summary>
public sealed record SetInventoryPolicyCommand(
    Guid TenantId,
    InventoryPolicyScope Scope,
    Guid? ScopeId,
    InventoryTrackingMode Mode,
    string Actor,
    Guid OperationId,
    string Evidence);

/// <summary>
/// Determinate inventory policy resolution.
/// </summary>
public sealed record EffectiveInventoryPolicy(
    Guid ProductId,
    InventoryTrackingMode Mode,
    InventoryPolicyScope? SourceScope,
    Guid? PolicyId = null,
    long? PolicyVersion = null);
