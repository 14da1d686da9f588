/*
 * Decides whether a feature is enabled for the context's tenant at a given moment: it finds the
 * feature's id by its code, then hands that feature's untracked assignments to
 * EntitlementResolver.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// EF-backed entitlement reader. Resolution reads the feature's tenant assignments
/// without change tracking, scoped to the context's TenantId.
/// </summary>
public sealed class EfEntitlementReader : IEntitlementReader
{
    private readonly FoundationDbContext db;

    public EfEntitlementReader(FoundationDbContext db) => this.db = db;

    public async Task<bool> IsEnabledAsync(Guid tenantId, string featureCode, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // Only the context's own, non-empty tenant may be queried; any other id throws rather than
        // returning false.
        if (tenantId == Guid.Empty || tenantId != db.TenantId)
        {
            throw new UnauthorizedAccessException("Tenant scope mismatch.");
        }

        var featureId = await db.Features.Where(x => x.Code == featureCode).Select(x => x.Id).SingleOrDefaultAsync(cancellationToken);
        // An unknown code yields Guid.Empty from SingleOrDefaultAsync and counts as disabled.
        if (featureId == Guid.Empty) return false;

        var assignments = await db.TenantFeatures.AsNoTracking().Where(x => x.FeatureId == featureId).ToListAsync(cancellationToken);
        return EntitlementResolver.Resolve(tenantId, featureId, assignments, now);
    }
}
