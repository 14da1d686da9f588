/*
 * Runs a document-recognition provider over a stored asset, and later copies the recognised header
 * and lines into a receiving draft. RunAsync records a job before calling the provider, then saves
 * either the serialized result or the failure on that job, so every attempt leaves a row.
 * ApplyAsync needs a completed run. In one serializable transaction it locks the job and its
 * draft, fills the draft, marks it for review, marks the job applied and writes an audit entry.
 * Both methods check tenant scope and staff role first, and both are idempotent per operation id.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfRecognitionService
{
    private readonly FoundationDbContext db;
    private readonly IObjectStorage storage;
    private readonly IDocumentRecognitionProvider provider;
    private readonly IClock clock;
    private readonly IReceivingFailureInjector? failures;
    private readonly IEffectiveFeatureService? features;

    public EfRecognitionService(FoundationDbContext db, IObjectStorage storage, IDocumentRecognitionProvider provider, IClock clock,
        IReceivingFailureInjector? failures = null, IEffectiveFeatureService? features = null)
    { this.db = db; this.storage = storage; this.provider = provider; this.clock = clock; this.failures = failures; this.features = features; }

    public async Task<RecognitionJob> RunAsync(RunRecognitionCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReceivingAuthorization.RequireStaff(c.ActorRole);
        // Replays are matched on operation id and must name the same draft, asset and current
        // provider id and version. After a provider change, an old operation id can no longer be
        // reused.
        var existing = await db.RecognitionJobs.SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (existing is not null) { if (existing.DraftId != c.DraftId || existing.AssetId != c.AssetId || existing.Provider != provider.ProviderId || existing.ProviderVersion != provider.ProviderVersion) throw new UnauthorizedAccessException("Recognition operation context mismatch."); return existing; }
        var draft = await db.ReceivingDrafts.SingleAsync(x => x.Id == c.DraftId, ct);
        // The feature check is skipped when no feature service was supplied.
        if (features is not null) await features.RequireEnabledAsync(c.TenantId, draft.StoreId, "DOCUMENT_RECOGNITION", clock.UtcNow, ct);
        draft.EnsureEditable();
        var asset = await db.DocumentAssets.SingleAsync(x => x.Id == c.AssetId, ct);
        var job = new RecognitionJob(c.TenantId, draft.Id, asset.Id, c.OperationId, provider.ProviderId, provider.ProviderVersion, "JALLAVAN_RECEIVING_V1", clock.UtcNow);
        // The job is saved before recognition, so a failure during the provider call still leaves
        // the job row.
        db.Add(job); await db.SaveChangesAsync(ct);
        CanonicalRecognitionResult result;
        // The content stream is disposed when this try block ends, before the result is stored.
        try { await using var content = await storage.OpenReadAsync(asset.StorageKey, ct); result = await provider.RecognizeAsync(new RecognitionRequest(c.TenantId, draft.Id, asset.Id, asset.MimeType, content), ct); }
        catch (Exception ex) { job.Fail(ex.GetType().Name, clock.UtcNow); await db.SaveChangesAsync(ct); return job; }
        job.Complete(JsonSerializer.Serialize(result), clock.UtcNow); await db.SaveChangesAsync(ct); return job;
    }

    public async Task<ReceivingDraft> ApplyAsync(ApplyRecognitionCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReceivingAuthorization.RequireStaff(c.ActorRole);
        // Serializable isolation and the FOR UPDATE locks, taken on the job and then the draft,
        // make concurrent applies of the same job wait, so only one of them adds lines.
        // Interpolated values become SQL parameters.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var job = await db.RecognitionJobs.FromSqlInterpolated($"SELECT * FROM jallavan.recognition_jobs WHERE id={c.JobId} FOR UPDATE").SingleAsync(ct);
        var draft = await db.ReceivingDrafts.FromSqlInterpolated($"SELECT * FROM jallavan.receiving_drafts WHERE id={job.DraftId} FOR UPDATE").SingleAsync(ct);
        if (features is not null) await features.RequireEnabledAsync(c.TenantId, draft.StoreId, "DOCUMENT_RECOGNITION", clock.UtcNow, ct);
        draft.EnsureEditable();
        // This replay check runs after the feature and editability checks, so a replay against a
        // draft that is no longer editable still throws. A matching operation id returns the draft
        // without adding lines again.
        if (job.ApplyOperationId is not null) { if (job.ApplyOperationId != c.OperationId) throw new InvalidOperationException("Recognition result already applied."); return draft; }
        if (job.Status != RecognitionJobStatus.COMPLETED || job.CanonicalResult is null) throw new InvalidOperationException("Recognition is not complete.");
        var result = JsonSerializer.Deserialize<CanonicalRecognitionResult>(job.CanonicalResult) ?? throw new InvalidOperationException("Invalid canonical recognition result.");
        // The header is overwritten only if at least one of these four fields was recognised.
        // Supplier id and receiving date stay as they were, and a missing currency keeps the
        // draft's.
        if (result.SupplierText is not null || result.DocumentReference is not null || result.DocumentDate is not null || result.Currency is not null)
            draft.SetHeader(draft.SupplierId, result.SupplierText, result.DocumentType, result.DocumentReference, result.DocumentReference, result.DocumentDate, draft.ReceivingDate, result.Currency ?? draft.Currency);
        foreach (var rl in result.Lines)
        {
            // Every recognised line becomes a new draft line; lines already on the draft are
            // neither merged nor replaced.
            var line = new ReceivingDraftLine(draft, rl.SourceLineKey, ReceivingEvidenceProvenance.RECOGNITION, rl.Classification, rl.Classification);
            line.Accept(rl.SupplierItemCode, rl.SupplierItemCode, rl.Description, rl.Description, rl.Barcode, rl.Barcode, rl.SupplierQuantity, rl.SupplierUnit, null, rl.ExplicitMerchandiseQuantity, rl.ExplicitMerchandiseQuantity, rl.ExplicitMerchandiseQuantity, rl.NetUnit, rl.NetTotal, rl.VatRate, rl.VatTotal, rl.BruttoUnit, rl.BruttoTotal, rl.SuggestedRetailBrutto, rl.Drs, null);
            db.Add(line);
            // A lot is added only when a lot quantity was recognised.
            if (rl.LotQuantity is not null) db.Add(new ReceivingDraftLot(line, rl.LotQuantity.Value, rl.SupplierLotNumber, rl.ExpiryDate, ReceivingEvidenceProvenance.RECOGNITION, c.Actor));
        }
        draft.RequireReview(); job.MarkApplied(c.OperationId, clock.UtcNow);
        // The fingerprint is the SHA-256 of {"JobId":"…"}, so it depends only on which job was
        // applied.
        db.Add(Audit(draft, c.OperationId, DraftMutationAction.RECOGNITION_APPLIED, c.Actor, c.ActorRole, Hash(new { c.JobId }), $"Provider={job.Provider}; Version={job.ProviderVersion}"));
        // The failure hook runs after saving but before commit. If it throws, the transaction is
        // disposed uncommitted and the saved changes roll back.
        await db.SaveChangesAsync(ct); await Hit(ReceivingFailurePoint.AFTER_DRAFT_IMPORT, ct);
        await tx.CommitAsync(ct); return draft;
    }
    private static ReceivingDraftMutation Audit(ReceivingDraft d, Guid op, DraftMutationAction a, string actor, PlatformRole role, string fp, string evidence) => new(d, op, a, actor, role, fp, evidence, DateTimeOffset.UtcNow);
    /// <summary>
    /// Returns the uppercase hex of SHA-256 over the UTF-8 JSON form of the value.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// With no injector configured, this is a completed no-op.
    /// </summary>
    private Task Hit(ReceivingFailurePoint p, CancellationToken ct) => failures?.HitAsync(p, ct) ?? Task.CompletedTask;
    private void Scope(Guid id) { if (id == Guid.Empty || db.TenantId != id) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
}
