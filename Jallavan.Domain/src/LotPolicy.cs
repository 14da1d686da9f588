/*
 * Holds lot-tracking settings attached at one of four scopes (tenant, store, product, or store
 * plus product), and an audit row for each change to them. A policy is built once with its tenant,
 * scope and ids, and no later call can change them; Update then replaces the whole set of
 * settings. Every setting is nullable, and both the constructor and Update copy the given
 * LotPolicyValues field by field, so a null there leaves that setting empty. LotPolicyMutation
 * copies the tenant and id from a policy and keeps before and after snapshots as text.
 */
namespace Jallavan.Domain;

public sealed class LotPolicy : Entity
{
    private LotPolicy() { }

    public LotPolicy(Guid tenantId, LotPolicyScope scope, Guid? storeId, Guid? productId, LotPolicyValues values, Guid operationId, string actor, DateTimeOffset at)
    {
        // Scope is checked first, then the values, so invalid input throws before any property is
        // set.
        ValidateScope(tenantId, scope, storeId, productId);
        values.Validate();
        TenantId = tenantId; Scope = scope; StoreId = storeId; ProductId = productId;
        // Both operation ids start equal; Update later moves only UpdateOperationId, so
        // CreateOperationId keeps the id of the creating operation.
        Apply(values); CreateOperationId = UpdateOperationId = operationId;
        Actor = Guard.Text(actor); EffectiveAtUtc = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public LotPolicyScope Scope { get; private set; }
    public Guid? StoreId { get; private set; }
    public Guid? ProductId { get; private set; }
    public LotTrackingMode? TrackingMode { get; private set; }
    public bool? ExpiryEnabled { get; private set; }
    public bool? FefoEnabled { get; private set; }
    public int? WarningDays { get; private set; }
    public int? CriticalDays { get; private set; }
    public ExpiredSalePolicy? ExpiredSalePolicy { get; private set; }
    public UnlottedSalePolicy? UnlottedSalePolicy { get; private set; }
    public bool? RequireExpiryOnReceiving { get; private set; }
    public bool? RequireBaselineBeforeWarnings { get; private set; }
    public bool? StaffExpiryVisibility { get; private set; }
    public bool? StaffDismissPermission { get; private set; }
    public Guid CreateOperationId { get; private set; }
    public Guid UpdateOperationId { get; private set; }
    public string Actor { get; private set; } = ""; public long Version { get; private set; } = 1;
    public DateTimeOffset EffectiveAtUtc { get; private set; }

    /// <summary>
    /// Builds a fresh record from the current properties on each read, in the same order as the
    /// LotPolicyValues parameters.
    /// </summary>
    public LotPolicyValues Values => new(
        TrackingMode, ExpiryEnabled, FefoEnabled, WarningDays, CriticalDays,
        ExpiredSalePolicy, UnlottedSalePolicy, RequireExpiryOnReceiving,
        RequireBaselineBeforeWarnings, StaffExpiryVisibility, StaffDismissPermission);

    /// <summary>
    /// Replaces all eleven settings at once, nulls included, and restamps the operation, actor and
    /// time, while tenant, scope and ids stay as created. Validation runs first, so bad day counts
    /// leave the settings unchanged.
    /// </summary>
    public void Update(LotPolicyValues values, Guid operationId, string actor, DateTimeOffset at)
    {
        values.Validate(); Apply(values); UpdateOperationId = operationId; Actor = Guard.Text(actor); EffectiveAtUtc = Guard.Utc(at); Touch();
    }

    /// <summary>
    /// Copies fields with no checks, so callers run values.Validate() before calling it.
    /// </summary>
    private void Apply(LotPolicyValues v)
    {
        TrackingMode = v.TrackingMode; ExpiryEnabled = v.ExpiryEnabled; FefoEnabled = v.FefoEnabled;
        WarningDays = v.WarningDays; CriticalDays = v.CriticalDays; ExpiredSalePolicy = v.ExpiredSalePolicy;
        UnlottedSalePolicy = v.UnlottedSalePolicy; RequireExpiryOnReceiving = v.RequireExpiryOnReceiving;
        RequireBaselineBeforeWarnings = v.RequireBaselineBeforeWarnings; StaffExpiryVisibility = v.StaffExpiryVisibility;
        StaffDismissPermission = v.StaffDismissPermission;
    }

    /// <summary>
    /// Only the constructor calls this, and the scope and ids have private setters set nowhere
    /// else, so a policy keeps the scope validated here.
    /// </summary>
    private static void ValidateScope(Guid t, LotPolicyScope s, Guid? store, Guid? product)
    {
        // An empty tenant is always rejected. TENANT takes neither id, STORE takes only a store,
        // PRODUCT takes only a product, and STORE_PRODUCT takes both.
        if (t == Guid.Empty || (s == LotPolicyScope.TENANT && (store.HasValue || product.HasValue))
            || (s == LotPolicyScope.STORE && (!store.HasValue || product.HasValue))
            || (s == LotPolicyScope.PRODUCT && (store.HasValue || !product.HasValue))
            || (s == LotPolicyScope.STORE_PRODUCT && (!store.HasValue || !product.HasValue)))
        {
            throw new ArgumentException("Invalid Lot Policy scope.");
        }
    }
}

public sealed class LotPolicyMutation : Entity
{
    private LotPolicyMutation() { }

    /// <summary>
    /// Tenant and policy id come from the policy rather than from arguments, so the audit row
    /// always points at that policy. Reason, fingerprint and both snapshots pass through Guard.Text
    /// with limits of 1000, 64 and 8000 characters.
    /// </summary>
    public LotPolicyMutation(LotPolicy policy, Guid operationId, LotPolicyMutationAction action, string actor, PlatformRole role, string reason, string fingerprint, string before, string after, DateTimeOffset at)
    {
        TenantId = policy.TenantId; PolicyId = policy.Id; OperationId = operationId; Action = action;
        Actor = Guard.Text(actor); ActorRole = role; Reason = Guard.Text(reason, 1000); ContextFingerprint = Guard.Text(fingerprint, 64);
        BeforeSnapshot = Guard.Text(before, 8000); AfterSnapshot = Guard.Text(after, 8000); OccurredAtUtc = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public Guid PolicyId { get; private set; }

    public Guid OperationId { get; private set; }
    public LotPolicyMutationAction Action { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public string Reason { get; private set; } = "";
    public string ContextFingerprint { get; private set; } = "";
    public string BeforeSnapshot { get; private set; } = "";
    public string AfterSnapshot { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
}
