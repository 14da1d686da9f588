/*
 * Deactivates one tenant product and retires its active barcodes for a POS device inside one
 * serializable transaction. Each call is keyed by the device's operation id. A matching recorded
 * mutation counts as already done. Otherwise the product row is locked, version-checked and
 * changed, and a mutation record and a PRODUCT change entry are written before commit.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfPosProductRemovalService(FoundationDbContext db)
{
    /// <summary>
    /// Returns true for a replayed operation id and false when this call did the deactivation. It
    /// throws on a reused id with a different kind or fingerprint, on a missing product, or on a
    /// stale expectedVersion.
    /// </summary>
    public async Task<bool> RemoveAsync(DeviceScope scope, Guid id, long expectedVersion, Guid operation, string reason, string fingerprint, DateTimeOffset at, CancellationToken ct = default)
    {
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var existing = await db.CentralSyncMutations.AsNoTracking().SingleOrDefaultAsync(x => x.TenantId == scope.TenantId && x.DeviceId == scope.DeviceId && x.OperationId == operation, ct);
        if (existing is not null) { if (existing.MutationKind != "POS_PRODUCT_DEACTIVATE" || existing.RequestFingerprint != fingerprint) throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH"); return true; }
        // FOR UPDATE holds the product row until commit, so a concurrent removal waits instead of
        // passing the same version check.
        var product = await db.Products.FromSqlInterpolated($"SELECT * FROM jallavan.tenant_products WHERE id={id} AND tenant_id={scope.TenantId} FOR UPDATE").SingleOrDefaultAsync(ct) ?? throw new KeyNotFoundException("PRODUCT_NOT_FOUND");
        if (product.Version != expectedVersion) throw new DbUpdateConcurrencyException("Product version conflict.");
        product.Deactivate();
        foreach (var code in await db.Barcodes.Where(x => x.TenantId == scope.TenantId && x.ProductId == id && x.Status == RecordStatus.ACTIVE).ToListAsync(ct)) code.Retire();
        await db.SaveChangesAsync(ct);
        // The mutation and change rows are saved in the same transaction as the deactivation, so
        // either all of them commit or none do.
        db.Add(new CentralSyncMutation(scope.TenantId, scope.DeviceId, operation, "POS_PRODUCT_DEACTIVATE", fingerprint, SyncMutationOutcome.APPLIED, null, null, at, scope.StoreId, scope.TerminalId));
        db.Add(new CentralSyncChange(scope.TenantId, "PRODUCT", id, product.Version, System.Text.Json.JsonSerializer.Serialize(new { id = product.Id, Status = "INACTIVE", reason }), at, operation, scope.StoreId, scope.TerminalId, scope.DeviceId));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return false;
    }
}
