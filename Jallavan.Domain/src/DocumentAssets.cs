/*
 * Models uploaded document files and the recognition runs performed on them. DocumentAsset records
 * a file's identity: tenant, optional store, name, type, size, content hash and storage key. It
 * can be moved once into a purged lifecycle that keeps who purged it, why and when. RecognitionJob
 * ties one asset to a receiving draft and a provider, moves from started to completed or failed,
 * and after completion can be marked as applied under exactly one operation id. Both types change
 * state only through their own methods, and each change ends with Touch.
 */
using System.Linq;
namespace Jallavan.Domain;

public sealed class DocumentAsset : Entity
{
    public string OriginalFilename { get; private set; } = ""; public string MimeType { get; private set; } = "";
    public string Sha256 { get; private set; } = ""; public string StorageKey { get; private set; } = ""; public string CreatedBy { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private DocumentAsset() { }
    public DocumentAsset(Guid tenantId, Guid? storeId, DocumentAssetKind kind, string filename, string mimeType,
        long sizeBytes, string sha256, string storageKey, Guid operationId, string actor, DateTimeOffset uploadedAt)
    {
        // Rejects an empty tenant or operation id and a negative size; a zero-byte file is
        // accepted.
        if (tenantId == Guid.Empty || operationId == Guid.Empty || (sizeBytes < 0)) throw new ArgumentException();
        // The hash must be exactly 64 characters, each a hex digit in either case. It is stored
        // upper-cased below, so input in lower, upper or mixed case yields the same stored value.
        if (sha256.Length != 64 || sha256.Any(x => !Uri.IsHexDigit(x))) throw new ArgumentException("SHA-256 must be 64 hexadecimal characters.");
        TenantId = tenantId; StoreId = storeId; Kind = kind; OriginalFilename = Guard.Text(filename, 500);
        MimeType = Guard.Text(mimeType, 100); SizeBytes = sizeBytes; Sha256 = sha256.ToUpperInvariant();
        StorageKey = Guard.Text(storageKey, 1000); CreateOperationId = operationId; CreatedBy = Guard.Text(actor, 256);
        UploadedAt = Guard.Utc(uploadedAt);
    }
    public Guid TenantId { get; private set; } public Guid? StoreId { get; private set; }
    public DocumentAssetKind Kind { get; private set; } public long SizeBytes { get; private set; }
    public DocumentAssetLifecycle Lifecycle { get; private set; }
    public Guid CreateOperationId { get; private set; } public DateTimeOffset UploadedAt { get; private set; }
    public DateTimeOffset? RetainUntil { get; private set; }
    public DateTimeOffset? PurgedAt { get; private set; } public string? PurgedBy { get; private set; }
    public string? PurgeReason { get; private set; }

    public void Purge(string actor, string reason, DateTimeOffset at)
    {
        // Purging is idempotent: a repeat call returns before any field is written, so the first
        // actor, reason and time are kept and Touch is not called again.
        if (Lifecycle == DocumentAssetLifecycle.PURGED) return;
        Lifecycle = DocumentAssetLifecycle.PURGED; PurgedBy = Guard.Text(actor, 256);
        PurgeReason = Guard.Text(reason, 1000); PurgedAt = Guard.Utc(at); Touch();
    }
}

public sealed class RecognitionJob : Entity
{
    public string Provider { get; private set; } = ""; public string ProviderVersion { get; private set; } = "";
    public string ResultSchemaVersion { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private RecognitionJob() { }
    public RecognitionJob(Guid tenantId, Guid draftId, Guid assetId, Guid operationId, string provider, string providerVersion,
        string schemaVersion, DateTimeOffset startedAt)
    {
        if (tenantId == Guid.Empty || draftId == Guid.Empty || assetId == Guid.Empty || operationId == Guid.Empty) throw new ArgumentException();
        TenantId = tenantId; DraftId = draftId; AssetId = assetId; OperationId = operationId;
        Provider = Guard.Text(provider, 100); ProviderVersion = Guard.Text(providerVersion, 100);
        ResultSchemaVersion = Guard.Text(schemaVersion, 40); StartedAt = Guard.Utc(startedAt);
    }
    public Guid TenantId { get; private set; } public Guid DraftId { get; private set; } public Guid AssetId { get; private set; }
    public Guid OperationId { get; private set; } public RecognitionJobStatus Status { get; private set; }
    public string? CanonicalResult { get; private set; } public string? ErrorCode { get; private set; }
    public DateTimeOffset StartedAt { get; private set; } public DateTimeOffset? CompletedAt { get; private set; }
    public Guid? ApplyOperationId { get; private set; } public DateTimeOffset? AppliedAt { get; private set; }
    public void Complete(string canonicalResult, DateTimeOffset at)
    {
        // Once completed, the result can't be overwritten. A job that failed earlier can still be
        // completed here, and its ErrorCode is left as it was.
        if (Status == RecognitionJobStatus.COMPLETED) throw new InvalidOperationException("Recognition result is immutable.");
        CanonicalResult = Guard.Text(canonicalResult, 32000); Status = RecognitionJobStatus.COMPLETED;
        CompletedAt = Guard.Utc(at); Touch();
    }
    public void Fail(string code, DateTimeOffset at)
    {
        // Fail may run more than once before completion, each call replacing ErrorCode and
        // CompletedAt.
        if (Status == RecognitionJobStatus.COMPLETED) throw new InvalidOperationException("Completed recognition is immutable.");
        ErrorCode = Guard.Text(code, 500); Status = RecognitionJobStatus.FAILED; CompletedAt = Guard.Utc(at); Touch();
    }
    public void MarkApplied(Guid operationId, DateTimeOffset at)
    {
        if (Status != RecognitionJobStatus.COMPLETED) throw new InvalidOperationException("Recognition is not complete.");
        // Repeating MarkApplied with the same operation id returns quietly, so a retried apply
        // doesn't fail. A different id throws, so one result feeds at most one apply operation,
        // and AppliedAt keeps the first call's time.
        if (ApplyOperationId is not null)
        {
            if (ApplyOperationId != operationId) throw new InvalidOperationException("Recognition result already applied.");
            return;
        }
        ApplyOperationId = operationId; AppliedAt = Guard.Utc(at); Touch();
    }
}
