using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// Authoritative category removal: operation-id dedup on tpos_requests,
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

        var replayed = await this.db.TposRequests.AnyAsync(
            x => x.ConsumerAccountId == scope.ConsumerAccountId
                 && x.OperationId == scope.ConsumerAccountId + ":" + operationId, ct);
        if (replayed)
        {
            // A repeated request returns the category as it is now, without the version or deleted
            // checks. SingleAsync throws if the category no longer exists.
            return await this.db.Categories.SingleAsync(
                x => x.Id == categoryId && x.ConsumerAccountId == scope.ConsumerAccountId, ct);
        }

        var category = await this.db.Categories.SingleOrDefaultAsync(
            x => x.Id == categoryId && x.ConsumerAccountId == scope.ConsumerAccountId, ct);
        if (category is null) throw new KeyNotFoundException("category not found.");
        // The version is checked before the deleted flag, so a stale version reports a mismatch
        // even for a deleted category.
        if (expectedVersion != category.RecordVersion)
            throw new InvalidOperationException("category version mismatch.");
        if (category.DeletedAt != null)
            throw new InvalidOperationException("category is already deleted.");

        // This is the same key form the replay lookup above queries.
        var opKey = scope.ConsumerAccountId + ":" + operationId;
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
        this.db.TposRequests.Add(new TposRequest
        {
            OperationId = opKey,
            ConsumerAccountId = scope.ConsumerAccountId,
            Kind = "category_removal",
            Fingerprint = fingerprint,
            FingerprintHash = hash,
            CreatedAt = at,
        });

        // Version 7 becomes 8. The same value goes into the payload and the sync mutation, so
        // devices apply the delete at that version.
        var nextVersion = category.RecordVersion + 1;
        category.DeletedAt = at;
        category.RecordVersion = nextVersion;
        category.UpdatedAt = at;

        var payload = JsonSerializer.Serialize(new
        {
            kind = "category_removal",
            category_id = category.Id,
            record_version = nextVersion,
            unassign_products = unassignProducts,
        });
        var m = new CentralSyncMutation
        {
            ConsumerAccountId = scope.ConsumerAccountId,
            FranchiseLocationId = scope.FranchiseLocationId,
            TenantId = scope.TenantId,
            TableName = "tenant_categories",
            RecordId = category.Id,
            RecordVersion = nextVersion,
            Operation = "delete",
            Payload = payload,
            DeviceId = scope.DeviceId,
            OperationId = operationId,
            CreatedAt = at,
        };
        // The mutation uses the same operationId and timestamp as the request record.
        await this.db.UpsertCentralSyncMutationAsync(
            m, at, EfCentralSyncQueue.LeaseTtl, ct);

        if (unassignProducts)
        {
            var affected = await this.db.ProductCategories
                .Where(x => x.CategoryId == categoryId)
                .ToArrayAsync(ct);
            var ids = affected.Select(x => x.ProductId).ToArray();

            var products = await this.db.Products
                .Where(x => x.ConsumerAccountId == scope.ConsumerAccountId
                            && ids.Contains(x.Id))
                .ToArrayAsync(ct);

            if (affected.Length > 0)
                this.db.ProductCategories.RemoveRange(affected);

            foreach (var p in products)
            {
                // Each product that loses the category gets a higher version, so its own change is
                // seen as newer.
                p.RecordVersion += 1;
                p.UpdatedAt = at;
            }
        }

        // Saving before committing is required; committing first would leave the tracked changes
        // unwritten.
        await this.db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return category;
    }
}
