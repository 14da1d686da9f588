using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// Authoritative category removal: operation-id dedup on central_sync_mutations,
/// version-checked logical delete with sync-queue emission, and optional
/// unassignment of products, all in a single transaction.
public sealed class EfPosCategoryRemovalService
{
    private FoundationDbContext db;

    public EfPosCategoryRemovalService(FoundationDbContext db)
    {
        this.db = db;
    }

    public async Task<TenantCategory> RemoveAsync(
        DeviceScope scope, Guid categoryId, long expectedVersion, Guid operationId,
        string fingerprint, bool unassignProducts, DateTimeOffset at,
        CancellationToken ct = default)
    {
        // Everything below commits together or not at all; an exception before CommitAsync leaves
        // the transaction uncommitted when it is disposed.
        await using var tx = await this.db.Database.BeginTransactionAsync(ct);

        var replayed = await this.db.CentralSyncMutations.AnyAsync(
            x => x.TenantId == scope.TenantId
                 && x.OperationId == operationId, ct);
        if (replayed)
        {
            // A repeated request returns the category as it is now, without the version or deleted
            // checks. SingleAsync throws if the category no longer exists.
            return await this.db.Categories.SingleAsync(
                x => x.Id == categoryId && x.TenantId == scope.TenantId, ct);
        }

        var category = await this.db.Categories.SingleOrDefaultAsync(
            x => x.Id == categoryId && x.TenantId == scope.TenantId, ct);
        if (category is null) throw new KeyNotFoundException("category not found.");
        // The version is checked before the deleted flag, so a stale version reports a mismatch
        // even for a deleted category.
        if (expectedVersion != category.Version)
            throw new InvalidOperationException("category version mismatch.");
        if (category.Status == RecordStatus.INACTIVE)
            throw new InvalidOperationException("category is already deleted.");

        // This is the record the replay lookup above queries.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
        this.db.CentralSyncMutations.Add(new CentralSyncMutation(
            scope.TenantId, scope.DeviceId, operationId, "category_removal", hash,
            SyncMutationOutcome.APPLIED, null, null, at, scope.StoreId, scope.TerminalId));

        // Version 7 becomes 8 (the context bumps it once on save). The same value goes into the
        // payload and the sync change, so devices apply the delete at that version.
        var nextVersion = category.Version + 1;
        category.Archive();
        this.db.Entry(category).Property(x => x.UpdatedAt).CurrentValue = at;

        var payload = JsonSerializer.Serialize(new
        {
            kind = "category_removal",
            category_id = category.Id,
            record_version = nextVersion,
            unassign_products = unassignProducts,
        });
        // The change uses the same operationId and timestamp as the request record.
        this.db.CentralSyncChanges.Add(new CentralSyncChange(
            scope.TenantId, "CATEGORY", category.Id, nextVersion, payload, at,
            operationId, scope.StoreId, scope.TerminalId, scope.DeviceId));

        if (unassignProducts)
        {
            var affected = await this.db.ProductCategoryAssignments
                .Where(x => x.CategoryId == categoryId)
                .ToArrayAsync(ct);
            var ids = affected.Select(x => x.ProductId).ToArray();

            var products = await this.db.Products
                .Where(x => x.TenantId == scope.TenantId
                            && ids.Contains(x.Id))
                .ToArrayAsync(ct);

            if (affected.Length > 0)
                this.db.ProductCategoryAssignments.RemoveRange(affected);

            foreach (var p in products)
            {
                // Each product that loses the category gets a higher version (bumped by the context
                // on save), so its own change is seen as newer.
                this.db.Entry(p).Property(x => x.UpdatedAt).CurrentValue = at;
            }
        }

        // Saving before committing is required; committing first would leave the tracked changes
        // unwritten.
        await this.db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return category;
    }
}
