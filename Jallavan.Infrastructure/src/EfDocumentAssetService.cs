/*
 * Stores, reads, finds and purges uploaded receiving documents for one tenant. Each binary goes to
 * object storage and its metadata row goes to the database context. Every public method first
 * checks the tenant id against the context's tenant, and uploads and purges also check the
 * caller's role. Uploads are idempotent per operation id, check the stored object's hash and size
 * after writing, and remove the object again if the metadata row cannot be saved. Purging deletes
 * the binary but keeps the row marked as purged, and opening a purged asset fails.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfDocumentAssetService
{
    /// <summary>
    /// Compared ignoring case, so "Application/PDF" is accepted too; the caller's casing is what
    /// gets stored.
    /// </summary>
    private static readonly HashSet<string> Allowed =
        new(StringComparer.OrdinalIgnoreCase) { "application/pdf", "image/jpeg", "image/png" };
    private readonly FoundationDbContext db;
    private readonly IObjectStorage storage;
    private readonly IClock clock;
    private readonly long maxBytes;

    /// <summary>
    /// maxBytes defaults to 26,214,400, which is 25 × 1024 × 1024. Content of exactly that length
    /// passes, and one byte more is rejected.
    /// </summary>
    public EfDocumentAssetService(FoundationDbContext db, IObjectStorage storage, IClock clock, long maxBytes = 26_214_400)
    { this.db = db; this.storage = storage; this.clock = clock; this.maxBytes = maxBytes; }

    public async Task<DocumentAsset> UploadAsync(UploadDocumentAssetCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReceivingAuthorization.RequireStaff(c.ActorRole);
        if (!Allowed.Contains(c.MimeType)) throw new InvalidOperationException("UNSUPPORTED_DOCUMENT_TYPE");
        if (c.Content.Length > maxBytes) throw new InvalidOperationException("DOCUMENT_TOO_LARGE");
        if (c.StoreId.HasValue && !await db.Stores.AnyAsync(x => x.Id == c.StoreId, ct)) throw new UnauthorizedAccessException("Store is outside Tenant scope.");
        // Looking up by operation id makes a retried upload return the first record. The hash is
        // computed before branching because both the replay check and a new record need it.
        var existing = await db.DocumentAssets.AsNoTracking().SingleOrDefaultAsync(x => x.CreateOperationId == c.OperationId, ct);
        var hash = Convert.ToHexString(SHA256.HashData(c.Content));
        if (existing is not null)
        {
            // A replay must carry identical bytes, name and type, so reusing an operation id for
            // different content fails instead of returning the other asset.
            if (existing.Sha256 != hash || existing.SizeBytes != c.Content.Length || existing.OriginalFilename != c.Filename || existing.MimeType != c.MimeType) throw new UnauthorizedAccessException("Asset operation context mismatch.");
            return existing;
        }
        // Version 7 ids are time-ordered. The "N" format writes both ids as 32 hex digits without
        // hyphens, giving keys like tenant/<32 hex>/receiving/<32 hex>/original.
        var id = Guid.CreateVersion7(); var key = $"tenant/{c.TenantId:N}/receiving/{id:N}/original";
        await storage.PutAsync(key, new MemoryStream(c.Content, writable: false), c.MimeType, ct);
        // Reading back the stored size and hash catches storage that accepted the write but kept
        // other bytes. Both hashes are uppercase hex, so plain string comparison works.
        var head = await storage.HeadAsync(key, ct) ?? throw new IOException("Object storage did not persist asset.");
        if (head.Sha256 != hash || head.SizeBytes != c.Content.Length) throw new IOException("Stored object integrity mismatch.");
        var asset = new DocumentAsset(c.TenantId, c.StoreId, c.Kind, c.Filename, c.MimeType, c.Content.Length, hash, key, c.OperationId, c.Actor, clock.UtcNow);
        db.Add(asset);
        // If the row cannot be saved, the new object is deleted so no binary is left without
        // metadata, and then the original exception is rethrown.
        try { await db.SaveChangesAsync(ct); } catch { await storage.DeleteAsync(key, ct); throw; }
        return asset;
    }

    public async Task<DocumentAsset> PurgeAsync(PurgeDocumentAssetCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReceivingAuthorization.RequireManager(c.ActorRole);
        // SingleAsync throws when no asset has this id.
        var asset = await db.DocumentAssets.SingleAsync(x => x.Id == c.AssetId, ct);
        // Drafts that are finalized or cancelled no longer block purging. A draft in any other
        // status that still names this asset as primary does.
        if (await db.ReceivingDrafts.AnyAsync(x => x.PrimaryAssetId == asset.Id && x.Status != ReceivingDraftStatus.FINALIZED && x.Status != ReceivingDraftStatus.CANCELLED, ct))
            throw new InvalidOperationException("ASSET_REQUIRED_BY_ACTIVE_DRAFT");
        // The binary is deleted first; only then is the row marked purged and saved.
        await storage.DeleteAsync(asset.StorageKey, ct);
        asset.Purge(c.Actor, c.Reason, clock.UtcNow);
        await db.SaveChangesAsync(ct);
        return asset;
    }

    public Task<IReadOnlyList<DocumentAsset>> FindDuplicatesAsync(Guid tenantId, string sha256, long size, CancellationToken ct = default)
    {
        // Scope runs before the local query starts, so a tenant mismatch throws from the call
        // itself rather than from the returned task.
        Scope(tenantId); return Query();
        // The hash is uppercased to match the uppercase hex stored at upload. Size must also be
        // equal, and matches come back oldest first.
        async Task<IReadOnlyList<DocumentAsset>> Query() => await db.DocumentAssets.AsNoTracking().Where(x => x.Sha256 == sha256.ToUpper() && x.SizeBytes == size).OrderBy(x => x.UploadedAt).ToListAsync(ct);
    }
    public async Task<Stream> OpenAsync(Guid tenantId, Guid assetId, CancellationToken ct = default)
    {
        Scope(tenantId); var asset = await db.DocumentAssets.AsNoTracking().SingleAsync(x => x.Id == assetId, ct);
        if (asset.Lifecycle == DocumentAssetLifecycle.PURGED) throw new FileNotFoundException("Asset binary was purged by retention policy.");
        // The caller owns the returned stream and must dispose it.
        return await storage.OpenReadAsync(asset.StorageKey, ct);
    }
    /// <summary>
    /// An empty tenant id always fails; any other id must equal the context's tenant exactly.
    /// </summary>
    private void Scope(Guid id) { if (id == Guid.Empty || db.TenantId != id) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
}
