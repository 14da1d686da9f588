/*
 * Carries one capability's resolved on/off result with its reason, metadata and the configuration
 * versions behind it.
 */
using Jallavan.Domain;
namespace Jallavan.Application
{
public sealed record EffectiveFeatureState(string CapabilityKey,bool Enabled,EffectiveFeatureReason Reason,CapabilityAccessModel? AccessModel,CapabilityScope? Scope,string? FailedDependencyKey,long? EntitlementVersion,long? TenantConfigurationVersion,long? StoreOverrideVersion,string StartupWorkflow);
}
