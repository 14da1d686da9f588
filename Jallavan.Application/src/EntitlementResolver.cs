/*
 * Decides whether a tenant may use a feature from its grants, letting a single manual override
 * win. FeatureAccess turns a reader's answer into an exception.
 */
namespace Jallavan.Application;
using Jallavan.Domain;
public static class EntitlementResolver{
 /// <summary>
 /// For example, one MANUAL grant with any effect other than FORCE_ENABLED returns false even when
 /// automatic grants exist; with no override, one effective non-manual grant is enough; two
 /// overrides throw.
 /// </summary>
 public static bool Resolve(Guid tenantId,Guid featureId,IEnumerable<TenantFeature> entitlements,DateTimeOffset now){if(tenantId==Guid.Empty||featureId==Guid.Empty)throw new ArgumentException("Scope required.");var applicable=entitlements.Where(e=>e.TenantId==tenantId&&e.FeatureId==featureId&&e.EffectiveAt(now)).ToArray();var overrides=applicable.Where(e=>e.Source==GrantSource.MANUAL).ToArray();if(overrides.Length>1)throw new InvalidOperationException("Conflicting manual overrides; refuse ambiguous authorization.");if(overrides.Length==1)return overrides[0].Effect==GrantEffect.FORCE_ENABLED;return applicable.Any(e=>e.Source!=GrantSource.MANUAL);}
}
/// <summary>
/// Feature is a string key here, unlike the Guid used by Resolve.
/// </summary>
public sealed class FeatureAccess(IEntitlementReader reader){private IEntitlementReader reader=reader;public async Task RequireAsync(Guid tenantId,string feature,DateTimeOffset now,CancellationToken token=default){if(!await this.reader.IsEnabledAsync(tenantId,feature,now,token)){throw new UnauthorizedAccessException("Feature not entitled.");}}}
