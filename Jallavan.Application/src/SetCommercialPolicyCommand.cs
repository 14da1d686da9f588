/*
 * Immutable command carrying new commercial policy values, with the actor, reason, operation id
 * and an optional expected version.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record SetCommercialPolicyCommand(
    Guid TenantId,
    long? ExpectedVersion,
    CommercialPolicyValues Values,
    CommercialActor Actor,
    string Reason,
    Guid OperationId);
