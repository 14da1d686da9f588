/*
 * Holds web publications and web conflicts as entities whose properties change only through their
 * own constructors and methods. A publication starts with NextAttemptAt set to the given time.
 * Each Claim marks it PROCESSING and counts one attempt, and Fail then picks retry, terminal
 * failure or unknown outcome from that count. A conflict requires a non-empty operation id and
 * moves once from OPEN to RESOLVED.
 */
namespace Jallavan.Domain;

public sealed class WebPublication : Entity
{
    public string AggregateKey { get; private set; } = "";
    public string PayloadJson { get; private set; } = "";
    public string Fingerprint { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private WebPublication() { }
    public WebPublication(Guid tenantId, Guid channelId, WebPublicationKind kind, string aggregateKey, string payloadJson, string fingerprint, DateTimeOffset now) { TenantId=tenantId; ChannelId=channelId; Kind=kind; AggregateKey=Guard.Text(aggregateKey,300); PayloadJson=Guard.Text(payloadJson,16_000); Fingerprint=Guard.Text(fingerprint,64); NextAttemptAt=Guard.Utc(now); }
    public Guid TenantId { get; private set; }
    public Guid ChannelId { get; private set; }
    public WebPublicationKind Kind { get; private set; }
    public WebPublicationState State { get; private set; }
    public int AttemptCount { get; private set; }
    public DateTimeOffset NextAttemptAt { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Claim throws InvalidOperationException only once a publication is SUCCEEDED or
    /// FAILED_TERMINAL. Any other state, PROCESSING included, can be claimed again, and each claim
    /// adds one attempt.
    /// </summary>
    public void Claim(DateTimeOffset now) { if (State is WebPublicationState.SUCCEEDED or WebPublicationState.FAILED_TERMINAL) throw new InvalidOperationException(); State=WebPublicationState.PROCESSING; AttemptCount++; Touch(); }
    public void Succeed() { State=WebPublicationState.SUCCEEDED; LastError=null; Touch(); }
    /// <summary>
    /// The unknown flag takes precedence over the count. Otherwise the attempt count from the
    /// latest Claim decides: ten claims and then Fail gives FAILED_TERMINAL, while nine gives
    /// RETRY_WAITING. The error and retry time are stored in every case.
    /// </summary>
    public void Fail(string error, DateTimeOffset retryAt, bool unknown=false) { LastError=Guard.Text(error,2000); State=unknown ? WebPublicationState.OUTCOME_UNKNOWN_RECONCILIATION_REQUIRED : AttemptCount>=10 ? WebPublicationState.FAILED_TERMINAL : WebPublicationState.RETRY_WAITING; NextAttemptAt=Guard.Utc(retryAt); Touch(); }
}

public sealed class WebConflict : Entity
{
    public string AggregateKey { get; private set; } = "";
    public string Evidence { get; private set; } = "";
    private WebConflict() { }
    /// <summary>
    /// An empty operation id is rejected with ArgumentException before any property is set.
    /// </summary>
    public WebConflict(Guid tenantId, Guid channelId, WebConflictKind kind, string aggregateKey, string evidence, Guid operationId) { if(operationId==Guid.Empty) throw new ArgumentException(); TenantId=tenantId; ChannelId=channelId; Kind=kind; AggregateKey=Guard.Text(aggregateKey,300); Evidence=Guard.Text(evidence,4000); OperationId=operationId; }
    public Guid TenantId { get; private set; }
    public Guid ChannelId { get; private set; }
    public WebConflictKind Kind { get; private set; }
    public WebConflictState State { get; private set; }
    public Guid OperationId { get; private set; }
    public string? Resolution { get; private set; }
    public string? ResolvedBy { get; private set; }
    public DateTimeOffset? ResolvedAt { get; private set; }
    /// <summary>
    /// Resolve works only on an OPEN conflict, so a second call throws InvalidOperationException.
    /// It records the resolution, actor and time together with the change to RESOLVED.
    /// </summary>
    public void Resolve(string resolution, string actor, DateTimeOffset now) { if(State!=WebConflictState.OPEN) throw new InvalidOperationException(); Resolution=Guard.Text(resolution,2000); ResolvedBy=Guard.Text(actor,200); ResolvedAt=Guard.Utc(now); State=WebConflictState.RESOLVED; Touch(); }
}
