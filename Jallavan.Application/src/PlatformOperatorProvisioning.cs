/*
 * Carry an issued login token, and provisioning inputs whose capability overrides match the shape
 * OperatorCapabilities.Resolve accepts.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record OperatorLoginResult(string AccessToken, AuthenticatedOperator Operator);

public sealed record OperatorProvisionCommand(
    Guid TenantId,
    string Login,
    string Password,
    PlatformRole Role,
    IReadOnlyDictionary<string, bool> CapabilityOverrides,
    Guid OperationId,
    PlatformAdministrativeActor Actor,
    string Reason);
