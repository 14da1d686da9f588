/*
 * Holds reorder settings that apply at tenant, store, product or store-product level, along with
 * per store-product eligibility flags and audit records for changes to both. ReorderPolicyValues
 * carries fifteen settings as nullables, so a policy can leave any field unset. ReorderPolicy
 * stores those settings field by field and rebuilds a values record on request. Both the policy
 * constructor and Update run the lenient form of Validate before copying values in. The two
 * mutation entities copy the tenant and id from the policy or participation they describe, and
 * they refuse actors ranked below STAFF.
 */
namespace Jallavan.Domain;
/// <summary>
/// Every field is nullable, and null means the value is not set at this level; the range checks in
/// Validate only look at fields that are present.
/// </summary>
public sealed record ReorderPolicyValues(bool? Enabled=null,ReorderDemandBasis? DemandBasis=null,int? LookbackDays=null,int? MinimumHistoryDays=null,int? TargetCoverageDays=null,decimal? SafetyStockQuantity=null,int? DefaultLeadTimeDays=null,ReorderPackageRoundingMode? PackageRoundingMode=null,decimal? MinimumSuggestedMerchandiseQuantity=null,ReorderSupplierResolutionMode? SupplierResolutionMode=null,bool? IncludeCurrentIncompleteDay=null,decimal? MinimumSupplierOrderQuantity=null,decimal? SupplierOrderMultiple=null,decimal? MaximumStockQuantity=null,bool? AllowFractionalOrderQuantity=null){
    /// <summary>
    /// Builds a new instance on each access with reorder turned off and every field the strict
    /// check requires filled in, so it passes Validate(false). Lead time, supplier minimum,
    /// supplier multiple and maximum stock stay null because the strict check does not demand them.
    /// Its 7-day minimum history fits inside its 28-day lookback.
    /// </summary>
    public static ReorderPolicyValues ImplicitDisabled=>new(false,ReorderDemandBasis.NET_SALES_QUANTITY,28,7,7,0m,null,ReorderPackageRoundingMode.ROUND_UP,1m,ReorderSupplierResolutionMode.PREFERRED_ONLY,false,null,null,null,false);
    /// <summary>
    /// With allowInheritance false, eleven fields must be non-null and the other four may stay
    /// null. Range patterns and lifted comparisons skip null fields, so a partial record only fails
    /// on values it sets. Lookback and minimum history must be 1 to 3660, and coverage and lead
    /// time 0 to 3660. For example, a lookback of 14 with a minimum history of 21 throws, while a
    /// minimum history of 21 with no lookback passes. Quantities may be zero, except supplier
    /// multiple and supplier minimum, which must be positive when set.
    /// </summary>
    public void Validate(bool allowInheritance=true){if(!allowInheritance&&(Enabled is null||DemandBasis is null||LookbackDays is null||MinimumHistoryDays is null||TargetCoverageDays is null||SafetyStockQuantity is null||PackageRoundingMode is null||MinimumSuggestedMerchandiseQuantity is null||SupplierResolutionMode is null||IncludeCurrentIncompleteDay is null||AllowFractionalOrderQuantity is null))throw new ArgumentException("Resolved reorder policy is incomplete.");if((LookbackDays is<=0 or>3660)||(MinimumHistoryDays is<=0 or>3660)||(TargetCoverageDays is<0 or>3660)||(DefaultLeadTimeDays is<0 or>3660))throw new ArgumentOutOfRangeException(nameof(ReorderPolicyValues));if(LookbackDays is not null&&MinimumHistoryDays>LookbackDays)throw new ArgumentException("Minimum history cannot exceed lookback.");foreach(var q in new decimal?[]{SafetyStockQuantity,MinimumSuggestedMerchandiseQuantity,MinimumSupplierOrderQuantity,SupplierOrderMultiple,MaximumStockQuantity})if(q is<0)throw new ArgumentOutOfRangeException(nameof(ReorderPolicyValues));if(SupplierOrderMultiple==0m||MinimumSupplierOrderQuantity==0m)throw new ArgumentOutOfRangeException(nameof(ReorderPolicyValues));if((DemandBasis is not null&&!Enum.IsDefined(DemandBasis.Value))||(PackageRoundingMode is not null&&!Enum.IsDefined(PackageRoundingMode.Value))||(SupplierResolutionMode is not null&&!Enum.IsDefined(SupplierResolutionMode.Value)))throw new ArgumentException("Invalid reorder policy enum.");}
}
/// <summary>
/// A stored policy for one scope. Its settings may be partial, since only the lenient validation
/// runs on them.
/// </summary>
public sealed class ReorderPolicy:Entity{
    public Guid TenantId{get;private set;}public ReorderPolicyScope Scope{get;private set;}public Guid? StoreId{get;private set;}public Guid? ProductId{get;private set;}
    public bool? Enabled{get;private set;}public ReorderDemandBasis? DemandBasis{get;private set;}public int? LookbackDays{get;private set;}public int? MinimumHistoryDays{get;private set;}public int? TargetCoverageDays{get;private set;}public decimal? SafetyStockQuantity{get;private set;}public int? DefaultLeadTimeDays{get;private set;}public ReorderPackageRoundingMode? PackageRoundingMode{get;private set;}public decimal? MinimumSuggestedMerchandiseQuantity{get;private set;}public ReorderSupplierResolutionMode? SupplierResolutionMode{get;private set;}public bool? IncludeCurrentIncompleteDay{get;private set;}public decimal? MinimumSupplierOrderQuantity{get;private set;}public decimal? SupplierOrderMultiple{get;private set;}public decimal? MaximumStockQuantity{get;private set;}public bool? AllowFractionalOrderQuantity{get;private set;}
    public Guid CreateOperationId{get;private set;}public Guid UpdatedOperationId{get;private set;}public string Actor{get;private set;}="";public long Version{get;private set;}=1;public DateTimeOffset EffectiveFrom{get;private set;}private ReorderPolicy(){}
    /// <summary>
    /// Rejects an empty tenant or operation id, and a scope whose store and product ids do not
    /// match it, before any field is set. The same operation id is recorded as both the creator and
    /// the latest updater.
    /// </summary>
    public ReorderPolicy(Guid tenantId,ReorderPolicyScope scope,Guid? storeId,Guid? productId,ReorderPolicyValues values,Guid operationId,string actor,DateTimeOffset at){if(tenantId==Guid.Empty||operationId==Guid.Empty)throw new ArgumentException();ValidateScope(scope,storeId,productId);values.Validate();TenantId=tenantId;Scope=scope;StoreId=storeId;ProductId=productId;Apply(values);CreateOperationId=UpdatedOperationId=operationId;Actor=Guard.Text(actor);EffectiveFrom=Guard.Utc(at);} 
    /// <summary>
    /// Rebuilds a values record from the current fields, nulls included, so callers get the
    /// settings as one record.
    /// </summary>
    public ReorderPolicyValues Values=>new(Enabled,DemandBasis,LookbackDays,MinimumHistoryDays,TargetCoverageDays,SafetyStockQuantity,DefaultLeadTimeDays,PackageRoundingMode,MinimumSuggestedMerchandiseQuantity,SupplierResolutionMode,IncludeCurrentIncompleteDay,MinimumSupplierOrderQuantity,SupplierOrderMultiple,MaximumStockQuantity,AllowFractionalOrderQuantity);
    /// <summary>
    /// Validation runs first, so an invalid record throws before any field changes. After that
    /// every setting is replaced, so a null in the new values clears that field instead of keeping
    /// the old one; tenant, scope and creation operation stay fixed.
    /// </summary>
    public void Update(ReorderPolicyValues values,Guid operationId,string actor,DateTimeOffset at){values.Validate();Apply(values);UpdatedOperationId=operationId;Actor=Guard.Text(actor);EffectiveFrom=Guard.Utc(at);Touch();} 
    /// <summary>
    /// Copies all fifteen settings. A field added to ReorderPolicyValues has to be added here and
    /// in Values, or it is lost when stored and when read back.
    /// </summary>
    private void Apply(ReorderPolicyValues v){Enabled=v.Enabled;DemandBasis=v.DemandBasis;LookbackDays=v.LookbackDays;MinimumHistoryDays=v.MinimumHistoryDays;TargetCoverageDays=v.TargetCoverageDays;SafetyStockQuantity=v.SafetyStockQuantity;DefaultLeadTimeDays=v.DefaultLeadTimeDays;PackageRoundingMode=v.PackageRoundingMode;MinimumSuggestedMerchandiseQuantity=v.MinimumSuggestedMerchandiseQuantity;SupplierResolutionMode=v.SupplierResolutionMode;IncludeCurrentIncompleteDay=v.IncludeCurrentIncompleteDay;MinimumSupplierOrderQuantity=v.MinimumSupplierOrderQuantity;SupplierOrderMultiple=v.SupplierOrderMultiple;MaximumStockQuantity=v.MaximumStockQuantity;AllowFractionalOrderQuantity=v.AllowFractionalOrderQuantity;}
    /// <summary>
    /// Each scope fixes which ids must be present. For example, STORE with a product id throws, and
    /// any scope value outside the four cases falls to the false arm and throws too.
    /// </summary>
    public static void ValidateScope(ReorderPolicyScope scope,Guid? store,Guid? product){bool ok=scope switch{ReorderPolicyScope.TENANT=>store is null&&product is null,ReorderPolicyScope.STORE=>store is not null&&product is null,ReorderPolicyScope.PRODUCT=>store is null&&product is not null,ReorderPolicyScope.STORE_PRODUCT=>store is not null&&product is not null,_=>false};if(!ok)throw new ArgumentException("Reorder policy scope identity is invalid.");}
}
/// <summary>
/// Records one change to a policy as text snapshots of the state before and after, together with
/// who made the change and why.
/// </summary>
public sealed class ReorderPolicyMutation:Entity{
    public Guid TenantId{get;private set;}public Guid PolicyId{get;private set;}public Guid OperationId{get;private set;}public ReorderPolicyMutationAction Action{get;private set;}public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}public string Reason{get;private set;}="";public string ContextFingerprint{get;private set;}="";public string BeforeState{get;private set;}="";public string AfterState{get;private set;}="";public DateTimeOffset OccurredAt{get;private set;}
    private ReorderPolicyMutation(){}
    /// <summary>
    /// Audit entry for a policy change. Roles below STAFF and an empty operation id are refused.
    /// The reason is capped at 1000 chars, the fingerprint at 64 and each state snapshot at 8000
    /// through Guard.Text.
    /// </summary>
    public ReorderPolicyMutation(ReorderPolicy policy,Guid operationId,ReorderPolicyMutationAction action,string actor,PlatformRole role,string reason,string fingerprint,string before,string after,DateTimeOffset at){if(operationId==Guid.Empty||role<PlatformRole.STAFF)throw new UnauthorizedAccessException();TenantId=policy.TenantId;PolicyId=policy.Id;OperationId=operationId;Action=action;Actor=Guard.Text(actor);ActorRole=role;Reason=Guard.Text(reason,1000);ContextFingerprint=Guard.Text(fingerprint,64);BeforeState=Guard.Text(before,8000);AfterState=Guard.Text(after,8000);OccurredAt=Guard.Utc(at);} 
}
/// <summary>
/// Marks whether one product at one store takes part in reordering. Its Version starts at 1 and
/// rises by one on each Set.
/// </summary>
public sealed class ReorderParticipation:Entity{
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}public bool Eligible{get;private set;}public Guid LastOperationId{get;private set;}public string Actor{get;private set;}="";public long Version{get;private set;}=1;private ReorderParticipation(){}
    /// <summary>
    /// Rejects an empty tenant, store, product or operation id; a new row starts at version 1.
    /// </summary>
    public ReorderParticipation(Guid tenantId,Guid storeId,Guid productId,bool eligible,Guid operationId,string actor,DateTimeOffset at){if(tenantId==Guid.Empty||storeId==Guid.Empty||productId==Guid.Empty||operationId==Guid.Empty)throw new ArgumentException();TenantId=tenantId;StoreId=storeId;ProductId=productId;Eligible=eligible;LastOperationId=operationId;Actor=Guard.Text(actor);} 
    /// <summary>
    /// Overwrites the flag, the last operation and the actor, and bumps Version (for example from 1
    /// to 2 on the first change) before calling Touch on the base entity.
    /// </summary>
    public void Set(bool eligible,Guid operationId,string actor,DateTimeOffset at){Eligible=eligible;LastOperationId=operationId;Actor=Guard.Text(actor);Version++;Touch();} 
}
/// <summary>
/// Audit entry for a participation change; unlike the policy entry, it keeps no before or after
/// snapshot.
/// </summary>
public sealed class ReorderParticipationMutation:Entity{
    public Guid TenantId{get;private set;}public Guid ParticipationId{get;private set;}public Guid OperationId{get;private set;}public ReorderParticipationAction Action{get;private set;}public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}public string Reason{get;private set;}="";public string ContextFingerprint{get;private set;}="";public DateTimeOffset OccurredAt{get;private set;}
    private ReorderParticipationMutation(){}
    /// <summary>
    /// An empty operation id, or a role whose enum value is below STAFF, throws
    /// UnauthorizedAccessException before anything is copied. The reason and fingerprint use the
    /// same length caps as the policy audit entry.
    /// </summary>
    public ReorderParticipationMutation(ReorderParticipation participation,Guid operationId,ReorderParticipationAction action,string actor,PlatformRole role,string reason,string fingerprint,DateTimeOffset at){if(operationId==Guid.Empty||role<PlatformRole.STAFF)throw new UnauthorizedAccessException();TenantId=participation.TenantId;ParticipationId=participation.Id;OperationId=operationId;Action=action;Actor=Guard.Text(actor);ActorRole=role;Reason=Guard.Text(reason,1000);ContextFingerprint=Guard.Text(fingerprint,64);OccurredAt=Guard.Utc(at);} 
}
