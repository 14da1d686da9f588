/*
 * Immutable request for setting one store's capability override, carrying actor, reason and
 * versioning data.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
public sealed record SetStoreFeatureOverrideCommand(
    Guid TenantId,
    Guid StoreId,
    string CapabilityKey,
    StoreCapabilityOverrideState OverrideState,
    long? ExpectedVersion,
    Guid OperationId,
    TenantFeatureActor Actor,
    string Reason);
