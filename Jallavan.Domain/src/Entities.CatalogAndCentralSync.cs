/*
 * Defines the domain entities for importing a shared product catalog, organizing tenant
 * categories, and syncing central data with devices. Each entity has a private parameterless
 * constructor and private setters, so state changes only through its public constructor and
 * methods; the constructors check input with Guard, and each method that changes state calls
 * Touch. An import batch goes from running to completed or failed, and a failed batch can restart;
 * seed records point at a batch and a global product. Tenant-scoped entities use Guard.Scope so
 * that each referenced category or product shares the tenant. Sync checkpoints and retention state
 * only move their sequence forward, while change and mutation records have no methods after
 * construction.
 */
namespace Jallavan.Domain;

public sealed class GlobalCatalogImportBatch : Entity
{
    public string BatchKey { get; private set; } = "";
    public string SourceSha256 { get; private set; } = "";
    public string ParserVersion { get; private set; } = "";
    public string SourceReference { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private GlobalCatalogImportBatch() { }
    public GlobalCatalogImportBatch(
        GlobalDataSource source,
        string batchKey,
        string sourceSha256,
        string parserVersion,
        string sourceReference,
        DateTimeOffset startedAt)
    {
        SourceId = source.Id;
        // Both values go through Hash, so they must be 64 hex characters and are stored in upper
        // case.
        BatchKey = Hash(batchKey);
        SourceSha256 = Hash(sourceSha256);
        ParserVersion = Guard.Text(parserVersion, 64);
        SourceReference = Guard.Text(sourceReference, 1000);
        // Status is not set here, so it starts at the enum's default value; Complete and Fail both
        // require it to be RUNNING.
        StartedAt = Guard.Utc(startedAt);
    }
    public Guid SourceId { get; private set; }
    public CatalogImportStatus Status { get; private set; }
    public int SourceRows { get; private set; }
    public int ValidRows { get; private set; }
    public int RejectedRows { get; private set; }
    public int ProductsCreated { get; private set; }
    public int ProductsReused { get; private set; }
    public int ObservationsCreated { get; private set; }
    public int ConflictGroups { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public string? Failure { get; private set; }
    /// <summary>
    /// Records the final counts and moves the batch from RUNNING to COMPLETED; no method leaves
    /// COMPLETED.
    /// </summary>
    public void Complete(int sourceRows, int validRows, int rejectedRows, int productsCreated,
        int productsReused, int observationsCreated, int conflictGroups, DateTimeOffset at)
    {
        // All seven counts go into one array so a single Any rejects any negative value, for
        // example rejectedRows = -1; only the sign of each count is checked, and the counts are
        // stored as given.
        if (Status != CatalogImportStatus.RUNNING
            || new[] { sourceRows, validRows, rejectedRows, productsCreated, productsReused, observationsCreated, conflictGroups }.Any(x => x < 0))
            throw new InvalidOperationException("Invalid import completion.");
        SourceRows = sourceRows;
        ValidRows = validRows;
        RejectedRows = rejectedRows;
        ProductsCreated = productsCreated;
        ProductsReused = productsReused;
        ObservationsCreated = observationsCreated;
        ConflictGroups = conflictGroups;
        CompletedAt = Guard.Utc(at);
        Status = CatalogImportStatus.COMPLETED;
        Touch();
    }
    /// <summary>
    /// Moves a running batch to FAILED with a reason; Restart is the only way back to RUNNING.
    /// </summary>
    public void Fail(string failure, DateTimeOffset at)
    {
        if (Status != CatalogImportStatus.RUNNING) throw new InvalidOperationException("Import is not running.");
        Failure = Guard.Text(failure, 2000);
        CompletedAt = Guard.Utc(at);
        Status = CatalogImportStatus.FAILED;
        Touch();
    }
    /// <summary>
    /// Reopens a failed batch: clears the failure and completion time and gives StartedAt a new
    /// value, so the timestamps describe only the latest attempt.
    /// </summary>
    public void Restart(DateTimeOffset at)
    {
        if (Status != CatalogImportStatus.FAILED)
            throw new InvalidOperationException("Only a failed import can restart.");
        Status = CatalogImportStatus.RUNNING;
        Failure = null;
        CompletedAt = null;
        StartedAt = Guard.Utc(at);
        Touch();
    }
    /// <summary>
    /// Accepts exactly 64 hex characters and returns them in upper case, so "ab12…" and "AB12…" are
    /// stored the same way and compare equal.
    /// </summary>
    private static string Hash(string value)
    {
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
            throw new ArgumentException("Expected SHA-256 hex.");
        return value.ToUpperInvariant();
    }
}
public sealed class GlobalCatalogSeedRecord : Entity
{
    public string NormalizedRecordHash { get; private set; } = "";
    public string Barcode { get; private set; } = "";
    public string RawSourceNames { get; private set; } = "";
    public string SourceRowReferences { get; private set; } = "";
    private GlobalCatalogSeedRecord() { }
    public GlobalCatalogSeedRecord(
        GlobalCatalogImportBatch batch,
        GlobalProduct product,
        string normalizedRecordHash,
        string barcode,
        string rawSourceNames,
        string sourceRowReferences,
        int sourceRowCount,
        string? sourceClassification,
        SeedConflictState conflictState)
    {
        // Checked before any other argument is read, so a zero or negative row count fails before
        // the batch or product is touched.
        if (sourceRowCount < 1) throw new ArgumentOutOfRangeException(nameof(sourceRowCount));
        BatchId = batch.Id;
        GlobalProductId = product.Id;
        // Repeats the batch's SHA-256 rule inline: 64 hex characters, stored in upper case.
        if (normalizedRecordHash.Length != 64 || !normalizedRecordHash.All(Uri.IsHexDigit))
            throw new ArgumentException("Expected record SHA-256.");
        NormalizedRecordHash = normalizedRecordHash.ToUpperInvariant();
        Barcode = Guard.Text(barcode, 256);
        RawSourceNames = Guard.Text(rawSourceNames, 4000);
        SourceRowReferences = Guard.Text(sourceRowReferences, 4000);
        SourceRowCount = sourceRowCount;
        // The classification is optional and goes through Guard.OptionalText, unlike the required
        // text fields above.
        SourceClassification = Guard.OptionalText(sourceClassification, 256);
        ConflictState = conflictState;
    }
    public Guid BatchId { get; private set; }
    public Guid GlobalProductId { get; private set; }
    public int SourceRowCount { get; private set; }
    public string? SourceClassification { get; private set; }
    public SeedConflictState ConflictState { get; private set; }
}
public sealed class TenantCategory : Entity
{
    public string Name { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private TenantCategory() { }
    public TenantCategory(Tenant tenant, string name, int sortOrder = 0,
        TenantCategory? parent = null, bool webshopEnabled = false)
    {
        // A parent from another tenant is rejected before any field is set.
        if (parent is not null) Guard.Scope(tenant.Id, parent.TenantId);
        TenantId = tenant.Id;
        Name = Guard.Text(name, 200);
        SortOrder = sortOrder;
        ParentId = parent?.Id;
        WebshopEnabled = webshopEnabled;
    }
    public Guid TenantId { get; private set; }
    public Guid? ParentId { get; private set; }
    public int SortOrder { get; private set; }
    public bool WebshopEnabled { get; private set; }
    public RecordStatus Status { get; private set; }
    public void Rename(string name) { Name = Guard.Text(name, 200); Touch(); }
    public void Reorder(int sortOrder) { SortOrder = sortOrder; Touch(); }
    /// <summary>
    /// Moves the category under another parent in the same tenant, or to the top level when parent
    /// is null.
    /// </summary>
    public void SetParent(TenantCategory? parent)
    {
        if (parent is not null)
        {
            Guard.Scope(TenantId, parent.TenantId);
            // A category that names itself as its parent is rejected; the tenant check runs first.
            if (parent.Id == Id) throw new ArgumentException("Self-parent is forbidden.");
        }
        ParentId = parent?.Id; Touch();
    }
    public void SetWebshopEnabled(bool enabled) { WebshopEnabled = enabled; Touch(); }
    /// <summary>
    /// Sets the status to INACTIVE; no method here sets it back.
    /// </summary>
    public void Archive() { Status = RecordStatus.INACTIVE; Touch(); }
}
public sealed class ProductCategoryAssignment : Entity
{
    private ProductCategoryAssignment() { }
    public ProductCategoryAssignment(Tenant tenant, TenantProduct product,
        TenantCategory category, bool isPrimary = false)
    {
        // Both the product and the category must belong to the given tenant, so an assignment
        // never links records from different tenants.
        Guard.Scope(tenant.Id, product.TenantId);
        Guard.Scope(tenant.Id, category.TenantId);
        TenantId = tenant.Id;
        ProductId = product.Id;
        CategoryId = category.Id;
        IsPrimary = isPrimary;
    }
    public Guid TenantId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid CategoryId { get; private set; }
    public bool IsPrimary { get; private set; }
    public RecordStatus Status { get; private set; }
    /// <summary>
    /// Clearing IsPrimary together with the status means a retired assignment is never reported as
    /// primary.
    /// </summary>
    public void Retire()
    {
        Status = RecordStatus.INACTIVE; IsPrimary = false; Touch();
    }
}
public sealed class CategoryChannelMapping : Entity
{
    public string Channel { get; private set; } = "";
    public string ExternalCategoryId { get; private set; } = "";
    private CategoryChannelMapping() { }
    public CategoryChannelMapping(Tenant tenant, TenantCategory category,
        string channel, string externalCategoryId)
    {
        // The category must belong to the tenant; the channel and external id are limited to 64
        // and 256 by Guard.Text.
        Guard.Scope(tenant.Id, category.TenantId);
        TenantId = tenant.Id;
        CategoryId = category.Id;
        Channel = Guard.Text(channel, 64);
        ExternalCategoryId = Guard.Text(externalCategoryId, 256);
    }
    public Guid TenantId { get; private set; }
    public Guid CategoryId { get; private set; }
    public RecordStatus Status { get; private set; }
}

public sealed class CentralDeviceCredential : Entity
{
    public string CredentialId { get; private set; } = "";
    public string SecretHash { get; private set; } = "";
    public string SecretSalt { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private CentralDeviceCredential() { }
    public CentralDeviceCredential(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId,
        string credentialId, string secretHash, string secretSalt, DateTimeOffset validUntil, DateTimeOffset now)
    {
        // The credential must be bound to a tenant, store, terminal and device; an empty Guid in
        // any of the four is rejected.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty || deviceId == Guid.Empty)
            throw new ArgumentException("Device binding is required.");
        // Expiry must be strictly later than now, so validUntil == now is rejected; creation
        // counts as the first rotation.
        if (validUntil <= now) throw new ArgumentException("Credential expiry must be in the future.");
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; DeviceId = deviceId;
        CredentialId = Guard.Text(credentialId, 96); SecretHash = Guard.Text(secretHash, 256);
        SecretSalt = Guard.Text(secretSalt, 128); ValidUntil = Guard.Utc(validUntil); RotatedAt = Guard.Utc(now);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    /// <summary>
    /// Not set by the constructor, so it starts at the enum default; RecordAuthentication and
    /// Rotate require ACTIVE.
    /// </summary>
    public CentralDeviceCredentialStatus Status { get; private set; }
    public DateTimeOffset ValidUntil { get; private set; }
    public DateTimeOffset RotatedAt { get; private set; }
    public DateTimeOffset? RevokedAt { get; private set; }
    public DateTimeOffset? LastAuthenticatedAt { get; private set; }
    public void RecordAuthentication(DateTimeOffset now)
    {
        // Fails unless the credential is ACTIVE and strictly before expiry; with ValidUntil at
        // 12:00, a call at 11:59 succeeds and one at 12:00 throws.
        if (Status != CentralDeviceCredentialStatus.ACTIVE || now >= ValidUntil) throw new InvalidOperationException("Credential is unavailable.");
        LastAuthenticatedAt = Guard.Utc(now); Touch();
    }
    /// <summary>
    /// Swaps in a new hash and salt with a new expiry that must be later than now, and clears
    /// LastAuthenticatedAt so it only reflects use of the current secret.
    /// </summary>
    public void Rotate(string secretHash, string secretSalt, DateTimeOffset validUntil, DateTimeOffset now)
    {
        if (Status != CentralDeviceCredentialStatus.ACTIVE || validUntil <= now) throw new InvalidOperationException("Credential cannot be rotated.");
        SecretHash = Guard.Text(secretHash, 256); SecretSalt = Guard.Text(secretSalt, 128);
        ValidUntil = Guard.Utc(validUntil); RotatedAt = Guard.Utc(now); LastAuthenticatedAt = null; Touch();
    }
    public void Revoke(DateTimeOffset now)
    {
        // Revoking twice has no effect, so the first RevokedAt is kept.
        if (Status == CentralDeviceCredentialStatus.REVOKED) return;
        Status = CentralDeviceCredentialStatus.REVOKED; RevokedAt = Guard.Utc(now); Touch();
    }
}
public sealed class CentralSyncCheckpoint : Entity
{
    public long Version { get; private set; } = 1;
    private CentralSyncCheckpoint() { }
    /// <summary>
    /// One checkpoint per tenant and device; LastAcknowledgedSequence starts at 0.
    /// </summary>
    public CentralSyncCheckpoint(Guid tenantId, Guid deviceId)
    {
        if (tenantId == Guid.Empty || deviceId == Guid.Empty) throw new ArgumentException("Scope is required.");
        TenantId = tenantId; DeviceId = deviceId;
    }
    public Guid TenantId { get; private set; }
    public Guid DeviceId { get; private set; }
    public long LastAcknowledgedSequence { get; private set; }
    public DateTimeOffset? LastHandshakeAt { get; private set; }
    public DateTimeOffset? LastPullAt { get; private set; }
    public DateTimeOffset? LastPushAt { get; private set; }
    /// <summary>
    /// Handshake and Pushed only record times and do not touch the acknowledged sequence.
    /// </summary>
    public void Handshake(DateTimeOffset now) { LastHandshakeAt = Guard.Utc(now); Touch(); }
    /// <summary>
    /// The cursor may stay the same or move forward: with LastAcknowledgedSequence at 10,
    /// acknowledging 10 only refreshes LastPullAt, 15 moves it to 15, and 9 throws
    /// SYNC_CURSOR_REGRESSION.
    /// </summary>
    public void Acknowledge(long sequence, DateTimeOffset now)
    {
        if (sequence < LastAcknowledgedSequence) throw new InvalidOperationException("SYNC_CURSOR_REGRESSION");
        LastAcknowledgedSequence = sequence; LastPullAt = Guard.Utc(now); Touch();
    }
    public void Pushed(DateTimeOffset now) { LastPushAt = Guard.Utc(now); Touch(); }
}
public sealed class CentralSyncChange : Entity
{
    public string RecordKind { get; private set; } = "";
    public string DependencyOperationIdsJson { get; private set; } = "[]";
    public int ContractVersion { get; private set; } = 1;
    public string PayloadJson { get; private set; } = "";
    private CentralSyncChange() { }
    /// <summary>
    /// An immutable record of one committed change to an entity, with an optional operation and
    /// origin device that produced it.
    /// </summary>
    public CentralSyncChange(Guid tenantId, string recordKind, Guid entityId, long entityVersion,
        string payloadJson, DateTimeOffset committedAt, Guid? operationId = null, Guid? originStoreId = null,
        Guid? originTerminalId = null, Guid? originDeviceId = null, DateTimeOffset? businessOccurredAt = null,
        string dependencyOperationIdsJson = "[]", int contractVersion = 1)
    {
        // Rejects an empty tenant or entity id and any entity or contract version below 1.
        if (tenantId == Guid.Empty || entityId == Guid.Empty || entityVersion < 1 || contractVersion < 1)
            throw new ArgumentException("Invalid change identity.");
        TenantId = tenantId; RecordKind = Guard.Text(recordKind, 80); EntityId = entityId;
        // The payload is limited to 262144 characters by Guard.Text.
        EntityVersion = entityVersion; PayloadJson = Guard.Text(payloadJson, 262144);
        ServerCommittedAt = Guard.Utc(committedAt);
        OperationId = operationId; OriginStoreId = originStoreId; OriginTerminalId = originTerminalId;
        // When no business time is given, the server commit time is used, so BusinessOccurredAtUtc
        // is always set.
        OriginDeviceId = originDeviceId; BusinessOccurredAtUtc = Guard.Utc(businessOccurredAt ?? committedAt);
        // The dependency list is kept as JSON text, "[]" by default, and is not parsed here.
        DependencyOperationIdsJson = Guard.Text(dependencyOperationIdsJson, 8192); ContractVersion = contractVersion;
    }
    public long Sequence { get; private set; }
    public Guid TenantId { get; private set; }
    public Guid EntityId { get; private set; }
    public long EntityVersion { get; private set; }
    public Guid? OperationId { get; private set; }
    public Guid? OriginStoreId { get; private set; }
    public Guid? OriginTerminalId { get; private set; }
    public Guid? OriginDeviceId { get; private set; }
    public DateTimeOffset BusinessOccurredAtUtc { get; private set; }
    public DateTimeOffset ServerCommittedAt { get; private set; }
}
public sealed class CentralSyncMutation : Entity
{
    public string MutationKind { get; private set; } = "";
    public string RequestFingerprint { get; private set; } = "";
    public string DependencyOperationIdsJson { get; private set; } = "[]";
    public int ContractVersion { get; private set; } = 1;
    private CentralSyncMutation() { }
    /// <summary>
    /// Records the result of one device operation with its fingerprint, outcome, optional error
    /// code and acknowledged sequence; it has no methods to change them later.
    /// </summary>
    public CentralSyncMutation(Guid tenantId, Guid deviceId, Guid operationId, string mutationKind,
        string requestFingerprint, SyncMutationOutcome outcome, string? errorCode, long? acknowledgedSequence,
        DateTimeOffset committedAt, Guid? storeId = null, Guid? terminalId = null,
        string dependencyOperationIdsJson = "[]", DateTimeOffset? businessOccurredAt = null, int contractVersion = 1)
    {
        // Tenant, device and operation ids must be non-empty and the contract version at least 1;
        // store and terminal may be null.
        if (tenantId == Guid.Empty || deviceId == Guid.Empty || operationId == Guid.Empty || contractVersion < 1)
            throw new ArgumentException("Mutation identity is required.");
        TenantId = tenantId; DeviceId = deviceId; OperationId = operationId;
        MutationKind = Guard.Text(mutationKind, 80); RequestFingerprint = Guard.Text(requestFingerprint, 128);
        Outcome = outcome; ErrorCode = Guard.OptionalText(errorCode, 100);
        AcknowledgedSequence = acknowledgedSequence; ServerCommittedAt = Guard.Utc(committedAt);
        StoreId = storeId; TerminalId = terminalId; DependencyOperationIdsJson = Guard.Text(dependencyOperationIdsJson, 8192);
        // As in CentralSyncChange, the business time falls back to the commit time.
        BusinessOccurredAtUtc = Guard.Utc(businessOccurredAt ?? committedAt); ContractVersion = contractVersion;
    }
    public Guid TenantId { get; private set; }
    public Guid DeviceId { get; private set; }
    public Guid? StoreId { get; private set; }
    public Guid? TerminalId { get; private set; }
    public Guid OperationId { get; private set; }
    public SyncMutationOutcome Outcome { get; private set; }
    public string? ErrorCode { get; private set; }
    public long? AcknowledgedSequence { get; private set; }
    public DateTimeOffset ServerCommittedAt { get; private set; }
    public DateTimeOffset BusinessOccurredAtUtc { get; private set; }
}

public sealed class CentralSyncRetentionState : Entity
{
    public long Version { get; private set; } = 1;
    private CentralSyncRetentionState() { }
    /// <summary>
    /// Holds the lowest sequence still available for a tenant; it starts at zero or higher.
    /// </summary>
    public CentralSyncRetentionState(Guid tenantId, long earliestAvailableSequence, DateTimeOffset updatedAt)
    {
        if (tenantId == Guid.Empty || earliestAvailableSequence < 0) throw new ArgumentException("Invalid retention state.");
        TenantId = tenantId; EarliestAvailableSequence = earliestAvailableSequence; UpdatedAtUtc = Guard.Utc(updatedAt);
    }
    public Guid TenantId { get; private set; }
    public long EarliestAvailableSequence { get; private set; }
    public DateTimeOffset UpdatedAtUtc { get; private set; }
    /// <summary>
    /// Like the checkpoint cursor, the value may stay the same or increase: with 100 stored,
    /// Advance(100) or Advance(120) succeeds and Advance(90) throws SYNC_RETENTION_REGRESSION.
    /// </summary>
    public void Advance(long earliestAvailableSequence, DateTimeOffset updatedAt)
    {
        if (earliestAvailableSequence < EarliestAvailableSequence) throw new InvalidOperationException("SYNC_RETENTION_REGRESSION");
        EarliestAvailableSequence = earliestAvailableSequence; UpdatedAtUtc = Guard.Utc(updatedAt);
        // Version goes up on every successful Advance, including one that keeps the same sequence.
        Version++; Touch();
    }
}
