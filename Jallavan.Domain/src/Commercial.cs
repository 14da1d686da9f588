/*
 * Models commercial advisories about a product, each pinned to an evidence fingerprint and a
 * policy version, plus an audit record for their status changes. The constructor validates scope
 * and copies a CommercialAdvisoryEvidence snapshot into flat columns. After that, only Dismiss and
 * Obsolete change state; each moves an ACTIVE advisory to a terminal status and stamps its times.
 * CommercialAdvisoryMutation takes an advisory and records its tenant and id, together with the
 * before and after statuses, actor and reason that the caller supplies.
 */
namespace Jallavan.Domain;
/// <summary>
/// Snapshot of costs, margins and source receiving lines handed to the advisory constructor, which
/// copies each field one to one, except Payload, which lands in EvidencePayload.
/// </summary>
public sealed record CommercialAdvisoryEvidence(Guid? ReferenceReceivingLineId, Guid? SuggestedReceivingLineId, decimal? ReferenceCost, decimal? CandidateCost, string? Currency, decimal? SavingsPerUnit, decimal? SavingsPercent, decimal? SellingPrice, decimal? GrossProfit, decimal? GrossMargin, decimal? TargetMargin, string CostSource, string Payload);
public sealed class CommercialAdvisory:Entity
{
    public Guid TenantId { get; private set; }
    public Guid? StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid? LotId { get; private set; }
    public CommercialAdvisoryType Type { get; private set; }
    public CommercialAdvisorySeverity Severity { get; private set; }
    /// <summary>
    /// The constructor never assigns this, so a new advisory starts at the enum's default value;
    /// only Dismiss and Obsolete change it.
    /// </summary>
    public CommercialAdvisoryStatus Status { get; private set; }
    /// <summary>
    /// Must be exactly 64 characters, as checked in the constructor.
    /// </summary>
    public string EvidenceFingerprint { get; private set; } = "";
    public long PolicyVersion { get; private set; }
    public Guid? ReferenceSupplierId { get; private set; }
    public Guid? ReferenceMappingId { get; private set; }
    public Guid? SuggestedSupplierId { get; private set; }
    public Guid? SuggestedMappingId { get; private set; }
    public Guid? ReferenceReceivingLineId { get; private set; }
    public Guid? SuggestedReceivingLineId { get; private set; }
    public decimal? ReferenceCost { get; private set; }
    public decimal? CandidateCost { get; private set; }
    public string? Currency { get; private set; }
    public decimal? SavingsPerUnit { get; private set; }
    public decimal? SavingsPercent { get; private set; }
    public decimal? SellingPrice { get; private set; }
    public decimal? GrossProfit { get; private set; }
    public decimal? GrossMargin { get; private set; }
    public decimal? TargetMargin { get; private set; }
    public string CostSource { get; private set; } = "";
    public string EvidencePayload { get; private set; } = "";
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset LastEvaluatedAtUtc { get; private set; }
    public DateTimeOffset? DismissedAtUtc { get; private set; }
    public DateTimeOffset? ObsoletedAtUtc { get; private set; }
    public Guid? ReplacedByAdvisoryId { get; private set; }
    public long Version { get; private set; } = 1;
    CommercialAdvisory(){}
    public CommercialAdvisory(Guid tenantId,Guid? storeId,Guid productId,CommercialAdvisoryType type,CommercialAdvisorySeverity severity,string fingerprint,long policyVersion,Guid? referenceSupplierId,Guid? referenceMappingId,Guid? suggestedSupplierId,Guid? suggestedMappingId,CommercialAdvisoryEvidence e,DateTimeOffset at,Guid? lotId=null)
    {
        // Rejects an empty tenant or product, a fingerprint of any length other than 64, and an
        // EXPIRY_WARNING that lacks either a store or a lot; other types may leave both null. The
        // exception carries no message, so callers cannot tell which check failed.
        if(tenantId==Guid.Empty||productId==Guid.Empty||fingerprint.Length!=64||(type==CommercialAdvisoryType.EXPIRY_WARNING&&(storeId is null||lotId is null)))throw new ArgumentException();
        // CostSource and Payload go through Guard.Text with limits of 80 and 8000, and the
        // creation and last-evaluation times both start from the same checked value.
        TenantId=tenantId;StoreId=storeId;ProductId=productId;LotId=lotId;Type=type;Severity=severity;EvidenceFingerprint=fingerprint;PolicyVersion=policyVersion;ReferenceSupplierId=referenceSupplierId;ReferenceMappingId=referenceMappingId;SuggestedSupplierId=suggestedSupplierId;SuggestedMappingId=suggestedMappingId;ReferenceReceivingLineId=e.ReferenceReceivingLineId;SuggestedReceivingLineId=e.SuggestedReceivingLineId;ReferenceCost=e.ReferenceCost;CandidateCost=e.CandidateCost;Currency=e.Currency;SavingsPerUnit=e.SavingsPerUnit;SavingsPercent=e.SavingsPercent;SellingPrice=e.SellingPrice;GrossProfit=e.GrossProfit;GrossMargin=e.GrossMargin;TargetMargin=e.TargetMargin;CostSource=Guard.Text(e.CostSource,80);EvidencePayload=Guard.Text(e.Payload,8000);CreatedAtUtc=LastEvaluatedAtUtc=Guard.Utc(at);
    }
    /// <summary>
    /// Repeating a dismissal returns early without touching DismissedAtUtc or LastEvaluatedAtUtc,
    /// so the first dismissal time is kept. Any other non-ACTIVE status, such as OBSOLETE, throws
    /// instead, unlike Obsolete, which ignores it.
    /// </summary>
    public void Dismiss(DateTimeOffset at){if(Status==CommercialAdvisoryStatus.DISMISSED)return;if(Status!=CommercialAdvisoryStatus.ACTIVE)throw new InvalidOperationException("Advisory is terminal.");Status=CommercialAdvisoryStatus.DISMISSED;DismissedAtUtc=Guard.Utc(at);LastEvaluatedAtUtc=Guard.Utc(at);Touch();}
    /// <summary>
    /// This silently ignores anything that is not ACTIVE, so a dismissed advisory stays dismissed and
    /// keeps its dismissal time. The replacement id is stored only on the call that actually
    /// changes the status.
    /// </summary>
    public void Obsolete(DateTimeOffset at,Guid? replacement=null){if(Status!=CommercialAdvisoryStatus.ACTIVE)return;Status=CommercialAdvisoryStatus.OBSOLETE;ObsoletedAtUtc=Guard.Utc(at);ReplacedByAdvisoryId=replacement;LastEvaluatedAtUtc=Guard.Utc(at);Touch();}
}
/// <summary>
/// Audit row for one advisory status change. It copies only TenantId and Id from the advisory and
/// never compares the before or after status with the advisory's current Status, so the caller must
/// pass the real transition.
/// </summary>
public sealed class CommercialAdvisoryMutation:Entity
{
    public Guid TenantId { get; private set; }
    public Guid AdvisoryId { get; private set; }
    public Guid OperationId { get; private set; }
    public CommercialAdvisoryMutationAction Action { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public string? Reason { get; private set; }
    public CommercialAdvisoryStatus? PriorStatus { get; private set; }
    public CommercialAdvisoryStatus NewStatus { get; private set; }
    public DateTimeOffset OccurredAt { get; private set; }
    CommercialAdvisoryMutation(){}
    /// <summary>
    /// PriorStatus is nullable, so a row can record a transition with no earlier status; Actor is
    /// limited to 256 and Reason to 1000 through Guard.
    /// </summary>
    public CommercialAdvisoryMutation(CommercialAdvisory a,Guid operationId,CommercialAdvisoryMutationAction action,string actor,PlatformRole role,string? reason,CommercialAdvisoryStatus? before,CommercialAdvisoryStatus after,DateTimeOffset at){TenantId=a.TenantId;AdvisoryId=a.Id;OperationId=operationId;Action=action;Actor=Guard.Text(actor,256);ActorRole=role;Reason=Guard.OptionalText(reason,1000);PriorStatus=before;NewStatus=after;OccurredAt=Guard.Utc(at);}
}
