/*
 * Reads and writes one commercial policy per tenant. Both public methods first confirm the
 * context's tenant matches the requested one and that the actor is a manager. SetAsync treats
 * OperationId as an idempotency key: a known key with the same fingerprint returns the stored
 * policy, while a new key locks the row in a serializable transaction. It then checks the expected
 * version, creates or updates the policy, and records a mutation with JSON snapshots of the state
 * before and after.
 */
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>EF-backed Commercial Policy adapter with tenant-scoped, versioned and audited writes.</summary>
public sealed class EfCommercialPolicyService
{
    private readonly FoundationDbContext _db;
    private readonly IClock _clock;
    private readonly ICommercialFailureInjector? _failures;
    public EfCommercialPolicyService(FoundationDbContext db, IClock clock, ICommercialFailureInjector? failures = null) { _db = db; _clock = clock; _failures = failures; }
    public async Task<(CommercialPolicyValues Values, long Version, Guid? Id)> GetAsync(Guid tenantId, CommercialActor actor, CancellationToken ct = default)
    { Scope(tenantId); CommercialPolicy.RequireManager(actor); var p = await _db.CommercialIntelligencePolicies.AsNoTracking().SingleOrDefaultAsync(ct); return p == null ? (CommercialPolicyValues.SafeDefault, 0, null) : (p.Values, p.Version, p.Id); }
    public async Task<CommercialIntelligencePolicy> SetAsync(SetCommercialPolicyCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId); CommercialPolicy.RequireManager(c.Actor); c.Values.Validate();
        var fp = CommercialMath.Fingerprint(c.Values, c.Actor.Reference, c.Actor.Role, c.Reason);
        // The replay lookup runs before the transaction and matches only on OperationId.
        var replay = await _db.CommercialPolicyMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        // A reused OperationId with different values, actor or reason throws instead of returning
        // the earlier result.
        if (replay != null) { if (replay.ContextFingerprint != fp) throw new UnauthorizedAccessException("Policy operation replay context mismatch."); return await _db.CommercialIntelligencePolicies.AsNoTracking().SingleAsync(x => x.Id == replay.PolicyId, ct); }
        await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // FOR UPDATE holds the tenant's row lock until commit, so concurrent writers wait and then
        // see the new version.
        var cur = await _db.CommercialIntelligencePolicies.FromSqlInterpolated($"SELECT * FROM jallavan.commercial_intelligence_policies WHERE tenant_id={c.TenantId} FOR UPDATE").SingleOrDefaultAsync(ct);
        CommercialIntelligencePolicy p; CommercialPolicyMutationAction action; string before;
        // Creating needs ExpectedVersion null or 0; for example, expected 3 with no row throws.
        if (cur == null) { if (c.ExpectedVersion is not (null or 0)) throw new DbUpdateConcurrencyException("Commercial policy does not exist."); var tenant = await _db.Tenants.SingleAsync(x => x.Id == c.TenantId, ct); p = new CommercialIntelligencePolicy(tenant, c.Values, c.OperationId, _clock.UtcNow); _db.Add(p); action = CommercialPolicyMutationAction.CREATED; before = "ABSENT"; }
        else { if (c.ExpectedVersion != cur.Version) throw new DbUpdateConcurrencyException("Stale Commercial Policy version."); p = cur; before = Snapshot(p); p.Update(c.Values, c.OperationId, _clock.UtcNow); action = CommercialPolicyMutationAction.UPDATED; }
        _db.Add(new CommercialPolicyMutation(p, c.OperationId, action, c.Actor.Reference, c.Actor.Role, c.Reason, fp, before, Snapshot(p), _clock.UtcNow));
        // The failure point sits between save and commit; a throw there leaves the transaction
        // uncommitted, and await using rolls it back.
        await _db.SaveChangesAsync(ct); await Hit(CommercialFailurePoint.AFTER_POLICY_WRITE, ct); await tx.CommitAsync(ct); return p;
    }
    private static string Snapshot(CommercialIntelligencePolicy p) => JsonSerializer.Serialize(new { p.Id, p.Values, p.Version, p.EffectiveFrom });
    /// <summary>
    /// Guid.Empty is rejected even when the context's TenantId is also empty.
    /// </summary>
    private void Scope(Guid t) { if (t == Guid.Empty || _db.TenantId != t) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
    /// <summary>
    /// Without an injector this completes immediately.
    /// </summary>
    private Task Hit(CommercialFailurePoint p, CancellationToken ct) => _failures?.HitAsync(p, ct) ?? Task.CompletedTask;
}
