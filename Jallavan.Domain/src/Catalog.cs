/*
 * Defines the feature catalogue and how a feature reaches a tenant. Plans and features are named
 * records, PlanFeature links one plan to one feature by id, and TenantFeature is a dated
 * entitlement of one tenant to one feature that counts only while ACTIVE and inside its window.
 */
namespace Jallavan.Domain;
public sealed class Feature:Entity
{
public string Code{get;private set;}="";
public string Name{get;private set;}="";
Feature(){}
public Feature(string code,string name){Code=Guard.Text(code,64);Name=Guard.Text(name);}
}
public sealed class Plan:Entity
{
public string Code{get;private set;}="";
public string Name{get;private set;}="";
Plan(){}
public Plan(string code,string name){Code=Guard.Text(code,64);Name=Guard.Text(name);}
}
/// <summary>
/// Not an Entity, so it has no Id or timestamps of its own; the two ids are all it carries.
/// </summary>
public sealed class PlanFeature
{
public Guid PlanId{get;private set;}
public Guid FeatureId{get;private set;}
PlanFeature(){}
public PlanFeature(Plan plan,Feature feature){PlanId=plan.Id;FeatureId=feature.Id;}
}
public sealed class TenantFeature:Entity
{
public Guid TenantId{get;private set;}
public Guid FeatureId{get;private set;}
public Guid? PlanId{get;private set;}
public GrantSource Source{get;private set;}
public GrantEffect Effect{get;private set;}
public RecordStatus Status{get;private set;}
public DateTimeOffset ValidFrom{get;private set;}
public DateTimeOffset? ValidUntil{get;private set;}
/// <summary>
/// Throws unless both enums are defined, a plan is given exactly when the source is PLAN, and any
/// end lies strictly after the start; a null end passes because the lifted comparison is false.
/// </summary>
TenantFeature(){}public TenantFeature(Tenant tenant,Feature feature,GrantSource source,GrantEffect effect,DateTimeOffset validFrom,DateTimeOffset? validUntil=null,Plan? plan=null)
{if(!Enum.IsDefined(source)||!Enum.IsDefined(effect)||(source==GrantSource.MANUAL?effect==GrantEffect.GRANT:effect is not GrantEffect.GRANT)||(source==GrantSource.PLAN)!=(plan!=null)||validUntil<=validFrom)throw new ArgumentException("Invalid entitlement.");
TenantId=tenant.Id;FeatureId=feature.Id;Source=source;Effect=effect;PlanId=plan?.Id;ValidFrom=Guard.Utc(validFrom);ValidUntil=validUntil?.ToUniversalTime();}
/// <summary>
/// The window is half-open: with ValidFrom 10:00 and ValidUntil 12:00, a now of 12:00 gives false,
/// and a null ValidUntil never expires.
/// </summary>
public bool EffectiveAt(DateTimeOffset now)=>Status==RecordStatus.ACTIVE&&ValidFrom<=now&&(ValidUntil==null||now<ValidUntil.Value);public void Retire(){Status=RecordStatus.INACTIVE;Touch();}
}
