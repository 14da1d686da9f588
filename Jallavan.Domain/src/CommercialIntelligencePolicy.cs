/*
 * Stores a tenant's commercial-intelligence settings in three types: a record of values, a stored
 * policy entity that holds those values as its own properties, and an audit entry for each change
 * to a policy. The constructor and Update both call Validate, then Apply copies the fields, and
 * only then are the operation id and effective time stamped. Values builds a record back from the
 * entity's properties. Each mutation entry is tied to its policy's tenant and id, and keeps the
 * actor, role, reason, and the state strings from before and after the change.
 */
namespace Jallavan.Domain;

public sealed record CommercialPolicyValues(
    CommercialCostBasis DefaultCostBasis,
    int FreshnessDays,
    CommercialStaleBehavior StaleBehavior,
    decimal MinimumSavingsAbsolute,
    decimal MinimumSavingsPercent,
    CommercialThresholdMode SavingsThresholdMode,
    decimal MarginWarningGap,
    decimal CostIncreaseThresholdPercent,
    CommercialAdvisorySeverity NegativeMarginSeverity,
    bool UseTargetMargin,
    bool AllowProductCostFallback,
    CommercialReferenceStrategy ReferenceStrategy,
    bool WarnZeroMargin)
{
    /// <summary>
    /// Each access returns a new record. The percent-like values are fractions: 0.005 is half a
    /// percent and 0.02 is two percent, both within the 0 to 1 range that Validate accepts.
    /// </summary>
    public static CommercialPolicyValues SafeDefault => new(
        CommercialCostBasis.LATEST_COMPARABLE_RECEIVING_COST,
        90,
        CommercialStaleBehavior.VISIBLE,
        1,
        0.005m,
        CommercialThresholdMode.BOTH,
        0m,
        0.02m,
        CommercialAdvisorySeverity.CRITICAL,
        true,
        true,
        CommercialReferenceStrategy.PREFERRED_MAPPING,
        false);

    /// <summary>
    /// One combined check covers every field. Any violation throws with the record's type name as
    /// the parameter, so the exception does not say which value failed.
    /// </summary>
    public void Validate()
    {
        // Enum.IsDefined rejects integers cast to an enum that match no declared member.
        // FreshnessDays of 0 passes. The percents allow 0 through 1 inclusive, but
        // MarginWarningGap must stay below 1, so 1.0 fails. Severity is compared by the enum's
        // numeric order.
        if (!Enum.IsDefined(DefaultCostBasis)
            || !Enum.IsDefined(StaleBehavior)
            || !Enum.IsDefined(SavingsThresholdMode)
            || !Enum.IsDefined(NegativeMarginSeverity)
            || !Enum.IsDefined(ReferenceStrategy)
            || FreshnessDays < 0
            || MinimumSavingsAbsolute < 0
            || MinimumSavingsPercent is < 0 or > 1
            || MarginWarningGap is < 0 or >= 1
            || CostIncreaseThresholdPercent is < 0 or > 1
            || NegativeMarginSeverity < CommercialAdvisorySeverity.WARNING)
        {
            throw new ArgumentOutOfRangeException(nameof(CommercialPolicyValues));
        }
    }
}

public sealed class CommercialIntelligencePolicy : Entity
{
    public long Version { get; private set; } = 1;

    private CommercialIntelligencePolicy() { }

    public CommercialIntelligencePolicy(
        Tenant tenant,
        CommercialPolicyValues values,
        Guid operationId,
        DateTimeOffset at)
    {
        // Throwing here, before any assignment, means a policy can never be built from
        // out-of-range values.
        values.Validate();
        TenantId = tenant.Id;
        Apply(values);
        CreateOperationId = operationId;
        // Both operation ids get the same value, so a policy that has never been updated has
        // matching create and update ids.
        UpdatedOperationId = operationId;
        EffectiveFrom = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public CommercialCostBasis DefaultCostBasis { get; private set; }
    public int FreshnessDays { get; private set; }
    public CommercialStaleBehavior StaleBehavior { get; private set; }
    public decimal MinimumSavingsAbsolute { get; private set; }
    public decimal MinimumSavingsPercent { get; private set; }
    public CommercialThresholdMode SavingsThresholdMode { get; private set; }
    public decimal MarginWarningGap { get; private set; }
    public decimal CostIncreaseThresholdPercent { get; private set; }
    public CommercialAdvisorySeverity NegativeMarginSeverity { get; private set; }
    public bool UseTargetMargin { get; private set; }
    public bool AllowProductCostFallback { get; private set; }
    public CommercialReferenceStrategy ReferenceStrategy { get; private set; }
    public bool WarnZeroMargin { get; private set; }
    public Guid CreateOperationId { get; private set; }
    public Guid UpdatedOperationId { get; private set; }
    public DateTimeOffset EffectiveFrom { get; private set; }

    /// <summary>
    /// Arguments follow the record's positional order. A field added to the record must also be
    /// added to Apply, or updates will not store it.
    /// </summary>
    public CommercialPolicyValues Values => new(
        DefaultCostBasis, FreshnessDays, StaleBehavior, MinimumSavingsAbsolute, MinimumSavingsPercent,
        SavingsThresholdMode, MarginWarningGap, CostIncreaseThresholdPercent,
        NegativeMarginSeverity, UseTargetMargin, AllowProductCostFallback, ReferenceStrategy, WarnZeroMargin);

    public void Update(CommercialPolicyValues values, Guid operationId, DateTimeOffset at)
    {
        // Validating before Apply means a rejected update leaves every stored setting unchanged,
        // rather than a mix of old and new values.
        values.Validate();
        Apply(values);
        // CreateOperationId is left as it is, so the first operation stays recorded while
        // UpdatedOperationId moves to the latest one.
        UpdatedOperationId = operationId;
        EffectiveFrom = Guard.Utc(at);
        Touch();
    }

    /// <summary>
    /// Apply performs no checks of its own. Both callers run Validate on the record first.
    /// </summary>
    private void Apply(CommercialPolicyValues v)
    {
        DefaultCostBasis = v.DefaultCostBasis;
        FreshnessDays = v.FreshnessDays;
        StaleBehavior = v.StaleBehavior;
        MinimumSavingsAbsolute = v.MinimumSavingsAbsolute;
        MinimumSavingsPercent = v.MinimumSavingsPercent;
        SavingsThresholdMode = v.SavingsThresholdMode;
        MarginWarningGap = v.MarginWarningGap;
        CostIncreaseThresholdPercent = v.CostIncreaseThresholdPercent;
        NegativeMarginSeverity = v.NegativeMarginSeverity;
        UseTargetMargin = v.UseTargetMargin;
        AllowProductCostFallback = v.AllowProductCostFallback;
        ReferenceStrategy = v.ReferenceStrategy;
        WarnZeroMargin = v.WarnZeroMargin;
    }
}

public sealed class CommercialPolicyMutation : Entity
{
    public string Actor { get; private set; } = "";
    public string Reason { get; private set; } = "";
    public string ContextFingerprint { get; private set; } = "";
    public string BeforeState { get; private set; } = "";
    public string AfterState { get; private set; } = "";

    private CommercialPolicyMutation() { }

    public CommercialPolicyMutation(
        CommercialIntelligencePolicy policy,
        Guid operationId,
        CommercialPolicyMutationAction action,
        string actor,
        PlatformRole role,
        string reason,
        string fingerprint,
        string before,
        string after,
        DateTimeOffset at)
    {
        // Rejects any role ordered below STAFF before any field is set, so a rejected change
        // leaves no partial audit record; this relies on PlatformRole's numeric order.
        if (role < PlatformRole.STAFF) throw new UnauthorizedAccessException();
        // Tenant and policy ids come from the policy object rather than from separate arguments,
        // so an entry cannot name a tenant different from its policy's.
        TenantId = policy.TenantId;
        PolicyId = policy.Id;
        OperationId = operationId;
        Action = action;
        // Each text goes through Guard.Text with its own length cap: 256 for actor, 1000 for
        // reason, 64 for fingerprint, and 8000 for each state string.
        Actor = Guard.Text(actor, 256);
        ActorRole = role;
        Reason = Guard.Text(reason, 1000);
        ContextFingerprint = Guard.Text(fingerprint, 64);
        BeforeState = Guard.Text(before, 8000);
        AfterState = Guard.Text(after, 8000);
        OccurredAt = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public Guid PolicyId { get; private set; }
    public Guid OperationId { get; private set; }
    public CommercialPolicyMutationAction Action { get; private set; }
    public PlatformRole ActorRole { get; private set; }
    public DateTimeOffset OccurredAt { get; private set; }
}
