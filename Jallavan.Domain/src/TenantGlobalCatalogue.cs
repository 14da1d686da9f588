/*
 * Tracks how a global product catalogue is fed into each tenant. GlobalCatalogueChange is one
 * ordered change to a global product. Each tenant keeps a checkpoint of the last sequence it
 * applied and a per-product metadata copy filled and refreshed from GlobalProduct. For each
 * handled change it also keeps a delivery record with its outcome, and separately a conflict
 * record with JSON evidence. Delivery and conflict records both copy the change's sequence, id and
 * product id.
 */
namespace Jallavan.Domain;
/// <summary>One immutable, globally ordered catalogue event.</summary>
public sealed class GlobalCatalogueChange:Entity
{
	/// <summary>
	/// The constructor leaves this at 0.
	/// </summary>
	public long Sequence{get;private set;}
	public GlobalCatalogueChangeKind Kind{get;private set;}
	public Guid GlobalProductId{get;private set;}
	public long GlobalProductVersion{get;private set;}
	public string PayloadJson{get;private set;}="";
	public Guid OperationId{get;private set;}
	public DateTimeOffset CommittedAtUtc{get;private set;}
	GlobalCatalogueChange(){}
	public GlobalCatalogueChange(GlobalCatalogueChangeKind kind,Guid globalProductId,long globalProductVersion,string payloadJson,Guid operationId,DateTimeOffset committedAt){
		// Rejects undefined kinds, empty ids and versions below 1; the payload may be up to
		// 262,144 characters.
		if(!Enum.IsDefined(kind)||globalProductId==Guid.Empty||globalProductVersion<1||operationId==Guid.Empty)throw new ArgumentException("GLOBAL_CATALOGUE_CHANGE_INVALID");
		Kind=kind;GlobalProductId=globalProductId;GlobalProductVersion=globalProductVersion;PayloadJson=Guard.Text(payloadJson,262_144);OperationId=operationId;CommittedAtUtc=Guard.Utc(committedAt);
	}
}
/// <summary>A tenant's monotonic cursor.</summary>
public sealed class TenantGlobalCatalogueCheckpoint:Entity
{
	public Guid TenantId{get;private set;}
	public long Version{get;private set;}=1;
	public long LastAppliedSequence{get;private set;}
	public DateTimeOffset UpdatedAtUtc{get;private set;}
	TenantGlobalCatalogueCheckpoint(){}
	/// <summary>
	/// The starting sequence may be 0 but not negative.
	/// </summary>
	public TenantGlobalCatalogueCheckpoint(Guid tenantId,long sequence,DateTimeOffset now){if(tenantId==Guid.Empty||sequence<0)throw new ArgumentException("GLOBAL_CATALOGUE_CHECKPOINT_INVALID");TenantId=tenantId;LastAppliedSequence=sequence;UpdatedAtUtc=Guard.Utc(now);}
	/// <summary>
	/// Equal sequences are allowed, so advancing again to the same point succeeds: with
	/// LastAppliedSequence 41, Advance(41) passes and Advance(40) throws.
	/// </summary>
	public void Advance(long sequence,DateTimeOffset now){if(sequence<LastAppliedSequence)throw new InvalidOperationException("GLOBAL_CATALOGUE_CURSOR_REGRESSION");LastAppliedSequence=sequence;UpdatedAtUtc=Guard.Utc(now);Touch();}
}
/// <summary>Tenant-readable projection of global reference data.</summary>
public sealed class TenantGlobalProductMetadata:Entity
{
	public Guid TenantId{get;private set;}
	public Guid TenantProductId{get;private set;}
	public Guid GlobalProductId{get;private set;}
	public string CanonicalName{get;private set;}="";
	public decimal Amount{get;private set;}
	public string Unit{get;private set;}="";
	public string? Brand{get;private set;}
	public string? Manufacturer{get;private set;}
	public bool? DrsSuggested{get;private set;}
	public bool? AgeRestrictionSuggested{get;private set;}
	public VerificationState Verification{get;private set;}
	public long Version{get;private set;}=1;
	public long GlobalProductVersion{get;private set;}
	public DateTimeOffset ProjectedAtUtc{get;private set;}
	TenantGlobalProductMetadata(){}
	/// <summary>
	/// Both scope ids must be non-empty; GlobalProductId is fixed here, and Refresh refuses any
	/// other product.
	/// </summary>
	public TenantGlobalProductMetadata(Guid tenantId,Guid tenantProductId,GlobalProduct product,DateTimeOffset now)
	{
		if(tenantId==Guid.Empty || tenantProductId==Guid.Empty)throw new ArgumentException("GLOBAL_METADATA_SCOPE_INVALID");
		TenantId=tenantId;TenantProductId=tenantProductId;GlobalProductId=product.Id;Apply(product,now);
	}
	/// <summary>
	/// Refuses an older version, while an equal version is applied again and refreshes
	/// ProjectedAtUtc: a stored version 3 accepts 3 or 4 and rejects 2.
	/// </summary>
	public void Refresh(GlobalProduct product,DateTimeOffset now)
	{
		if(product.Id!=GlobalProductId)throw new InvalidOperationException("GLOBAL_METADATA_IDENTITY_MISMATCH");
		if(product.Version<GlobalProductVersion)throw new InvalidOperationException("GLOBAL_METADATA_VERSION_REGRESSION");
		Apply(product,now);Touch();
	}
	/// <summary>
	/// Shared by the constructor and Refresh, so both copy the same fields, including the product
	/// version, in one place.
	/// </summary>
	void Apply(GlobalProduct product,DateTimeOffset now)
	{
		CanonicalName=product.CanonicalName;Amount=product.Amount;Unit=product.Unit;Brand=product.Brand;Manufacturer=product.Manufacturer;
		DrsSuggested=product.DrsSuggested;AgeRestrictionSuggested=product.AgeRestrictionSuggested;Verification=product.Verification;GlobalProductVersion=product.Version;ProjectedAtUtc=Guard.Utc(now);
	}
}
public sealed class TenantGlobalCatalogueDelivery:Entity
{
	public Guid TenantId{get;private set;}
	public long GlobalSequence{get;private set;}
	public Guid ChangeId{get;private set;}
	public Guid GlobalProductId{get;private set;}
	public GlobalCatalogueDeliveryOutcome Outcome{get;private set;}
	public string? ErrorCode{get;private set;}
	public DateTimeOffset HandledAtUtc{get;private set;}
	TenantGlobalCatalogueDelivery(){}
	/// <summary>
	/// The error code is optional; null is kept, but any given value must be non-blank and at most
	/// 100 characters.
	/// </summary>
	public TenantGlobalCatalogueDelivery(Guid tenantId,GlobalCatalogueChange change,GlobalCatalogueDeliveryOutcome outcome,string? errorCode,DateTimeOffset handledAt){
		if(tenantId==Guid.Empty||!Enum.IsDefined(outcome))throw new ArgumentException("GLOBAL_DELIVERY_INVALID");
		TenantId=tenantId;GlobalSequence=change.Sequence;ChangeId=change.Id;GlobalProductId=change.GlobalProductId;Outcome=outcome;ErrorCode=Guard.OptionalText(errorCode,100);HandledAtUtc=Guard.Utc(handledAt);
	}
}
public sealed class TenantGlobalCatalogueConflict:Entity
{
	public Guid TenantId{get;private set;}
	public long GlobalSequence{get;private set;}
	public Guid ChangeId{get;private set;}
	public Guid GlobalProductId{get;private set;}
	public string Code{get;private set;}="";
	public string EvidenceJson{get;private set;}="{}";
	public DateTimeOffset CreatedAtUtc{get;private set;}
	TenantGlobalCatalogueConflict(){}
	/// <summary>
	/// Code is limited to 100 characters and evidence JSON to 16,384, and both must be non-blank.
	/// </summary>
	public TenantGlobalCatalogueConflict(Guid tenantId,GlobalCatalogueChange change,string code,string evidenceJson,DateTimeOffset now){
		if(tenantId==Guid.Empty)throw new ArgumentException("GLOBAL_CONFLICT_SCOPE_INVALID");
		TenantId=tenantId;GlobalSequence=change.Sequence;ChangeId=change.Id;GlobalProductId=change.GlobalProductId;Code=Guard.Text(code,100);EvidenceJson=Guard.Text(evidenceJson,16_384);CreatedAtUtc=Guard.Utc(now);
	}
}
