/*
 * Immutable command data for disabling an operator in a tenant, naming the acting administrator
 * and a reason.
 */
namespace Jallavan.Application;

using Jallavan.Domain;

public sealed record OperatorDisableCommand(Guid TenantId, Guid OperatorId, Guid OperationId, PlatformAdministrativeActor Actor, string Reason);
