/*
 * Keeps one terminal's catalogue, inventory authority, product outbox and paged bootstrap staging
 * in a single SQLite file, and reports whether that file can be trusted. Every mutating method
 * takes the one-slot writer semaphore and, apart from schema setup and archiving, runs in one
 * transaction. Read paths open their own connection without the semaphore. InitializeAsync must
 * run first to create the tables. Paged bootstrap goes BeginOrResumeBootstrapAsync, then
 * StageBootstrapPageAsync per page, then ReadStagedBootstrapAsync once a complete page is staged,
 * then CompleteBootstrapAsync to clear staging. Stored singleton scope rows must match the tenant,
 * store, terminal and device identity passed in.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore
{
    /// <summary>
    /// Must equal the value seeded into local_schema by InitializeAsync, which inserts the literal
    /// 1; changing one without the other makes every initialization throw
    /// LOCAL_OPERATIONAL_SCHEMA_INCOMPATIBLE.
    /// </summary>
    public const int SchemaVersion = 1;
    private readonly string path;
    private readonly string connectionString;
    /// <summary>
    /// One-slot gate that serializes writes made through this instance only; a second instance on
    /// the same path has its own semaphore.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1, 1);

    public TesterLocalOperationalStore(string path)
    {
        // Relative paths are rejected, so the store location never depends on the current working
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new ArgumentException("LOCAL_OPERATIONAL_PATH_INVALID", nameof(path));
        this.path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        // With pooling off, disposing a connection really closes the file, which lets
        // ArchiveForRecoveryAsync move the database and its sidecars afterwards; shared cache lets
        // connections in this process share one page cache.
        connectionString = new SqliteConnectionStringBuilder { DataSource = this.path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared, Pooling = false }.ToString();
    }

    /// <summary>
    /// Gives each channel its own folder under local application data, so different channels never
    /// share a database file.
    /// </summary>
    public static string DefaultPath(string channel) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS", channel, "operational-v1.db");

    /// <summary>
    /// Moves the database aside rather than deleting it and returns the archive base name even when
    /// no file existed, so the next InitializeAsync starts from an empty file.
    /// </summary>
    public async Task<string> ArchiveForRecoveryAsync(CancellationToken ct = default)
    {
        await writer.WaitAsync(ct);
        try
        {
            // The suffix is a UTC timestamp down to milliseconds in invariant culture, so archive
            // names sort by time and do not depend on the machine's locale.
            var archive = path + ".recovery-" + DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffZ", System.Globalization.CultureInfo.InvariantCulture);
            // With overwrite false an existing archive of the same name raises an IOException
            // instead of being replaced.
            if (File.Exists(path)) File.Move(path, archive, overwrite: false);
            // The WAL and shared-memory sidecars are moved under the same base name so the
            // archived copy keeps any committed pages still held in the WAL.
            foreach (var suffix in new[] { "-wal", "-shm" }) if (File.Exists(path + suffix)) File.Move(path + suffix, archive + suffix, overwrite: false);
            return archive;
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Idempotent: every table and index uses IF NOT EXISTS and the version row is inserted only
    /// when local_schema is empty, so calling this on every start is harmless.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct);
            // The closing UPDATE returns SYNCING outbox rows whose next attempt is unset or due
            // back to RETRY, so deliveries left mid-flight by an earlier run are picked up again;
            // the due check compares text, so stored next_attempt_at values must use the same ISO
            // form as strftime here.
            await Exec(c, """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=FULL;
PRAGMA foreign_keys=ON;
CREATE TABLE IF NOT EXISTS local_schema(version INTEGER NOT NULL);
INSERT INTO local_schema(version) SELECT 1 WHERE NOT EXISTS(SELECT 1 FROM local_schema);
CREATE TABLE IF NOT EXISTS terminal_scope(singleton INTEGER PRIMARY KEY CHECK(singleton=1),tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,terminal_id TEXT NOT NULL,device_id TEXT NOT NULL,identity_json TEXT NOT NULL,resume_cursor TEXT NULL,last_sequence INTEGER NOT NULL DEFAULT 0,data_epoch TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS products(product_id TEXT PRIMARY KEY,card_json TEXT NOT NULL,detail_json TEXT NOT NULL,webshop_enabled INTEGER NOT NULL,server_version INTEGER NOT NULL,local_version INTEGER NOT NULL,sync_state TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS barcodes(value TEXT PRIMARY KEY,product_id TEXT NOT NULL,role TEXT NOT NULL,multiplier TEXT NOT NULL,searchable INTEGER NOT NULL,FOREIGN KEY(product_id) REFERENCES products(product_id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS ix_barcodes_product ON barcodes(product_id);
CREATE TABLE IF NOT EXISTS categories(category_id TEXT PRIMARY KEY,projection_json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS tax_classes(tax_class_id TEXT PRIMARY KEY,projection_json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS product_outbox(operation_id TEXT PRIMARY KEY,entity_id TEXT NOT NULL,operation_kind TEXT NOT NULL,base_server_version INTEGER NOT NULL,local_version INTEGER NOT NULL,changed_fields TEXT NOT NULL,payload_json TEXT NOT NULL,state TEXT NOT NULL,retry_count INTEGER NOT NULL DEFAULT 0,next_attempt_at TEXT NULL,last_error TEXT NULL,created_at TEXT NOT NULL,accepted_at TEXT NULL);
CREATE INDEX IF NOT EXISTS ix_product_outbox_delivery ON product_outbox(state,next_attempt_at,created_at);
CREATE TABLE IF NOT EXISTS product_conflicts(operation_id TEXT PRIMARY KEY,entity_id TEXT NOT NULL,error_code TEXT NOT NULL,payload_json TEXT NOT NULL,created_at TEXT NOT NULL,resolved_at TEXT NULL);
CREATE TABLE IF NOT EXISTS local_sale_effects(operation_id TEXT PRIMARY KEY,applied_at TEXT NOT NULL,payload_hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS local_stock_guards(product_id TEXT PRIMARY KEY,maximum_quantity TEXT NOT NULL,created_at TEXT NOT NULL,FOREIGN KEY(product_id) REFERENCES products(product_id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS local_inventory_authority(product_id TEXT PRIMARY KEY,central_quantity TEXT NOT NULL,central_sequence INTEGER NOT NULL,updated_at TEXT NOT NULL,FOREIGN KEY(product_id) REFERENCES products(product_id) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS local_inventory_pending(operation_id TEXT NOT NULL,product_id TEXT NOT NULL,quantity_delta TEXT NOT NULL,created_at TEXT NOT NULL,PRIMARY KEY(operation_id,product_id),FOREIGN KEY(product_id) REFERENCES products(product_id) ON DELETE CASCADE);
CREATE INDEX IF NOT EXISTS ix_local_inventory_pending_product ON local_inventory_pending(product_id);
CREATE TABLE IF NOT EXISTS bootstrap_stage(record_kind TEXT NOT NULL,entity_id TEXT NOT NULL,entity_version INTEGER NOT NULL,payload_json TEXT NOT NULL,PRIMARY KEY(record_kind,entity_id));
CREATE TABLE IF NOT EXISTS bootstrap_progress(singleton INTEGER PRIMARY KEY CHECK(singleton=1),tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,terminal_id TEXT NOT NULL,device_id TEXT NOT NULL,next_page_token TEXT NULL,resume_cursor TEXT NULL,complete INTEGER NOT NULL,total_items INTEGER NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS manifest(singleton INTEGER PRIMARY KEY CHECK(singleton=1),product_count INTEGER NOT NULL,barcode_count INTEGER NOT NULL,projection_hash TEXT NOT NULL,verified_at TEXT NOT NULL);
UPDATE product_outbox SET state='RETRY',next_attempt_at=NULL WHERE state='SYNCING' AND (next_attempt_at IS NULL OR next_attempt_at<=strftime('%Y-%m-%dT%H:%M:%f+00:00','now'));
""", ct);
            // Checked after creation, so a database made by another schema version is refused
            // rather than used.
            if (Convert.ToInt32(await Scalar(c, "SELECT version FROM local_schema LIMIT 1", ct))!=SchemaVersion) throw new InvalidOperationException("LOCAL_OPERATIONAL_SCHEMA_INCOMPATIBLE");
        }
        finally { writer.Release(); }
    }

    public async Task BootstrapAsync(TesterCatalogueComposition source, CancellationToken ct = default)
    {
        // Rejected before the semaphore is taken, so an empty catalogue never touches the file.
        if (source.Products.Count == 0) throw new InvalidOperationException("LOCAL_BOOTSTRAP_EMPTY");
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct); await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            var scope = await Row(c,tx,"SELECT tenant_id,store_id,terminal_id,device_id FROM terminal_scope WHERE singleton=1",ct);
            // Without a stored scope any identity is accepted; once one exists, a bootstrap for a
            // different tenant, store, terminal or device throws and rolls back.
            if (scope is not null && (!SameGuid(scope[0],source.Identity.TenantId)||!SameGuid(scope[1],source.Identity.StoreId)||!SameGuid(scope[2],source.Identity.TerminalId)||!SameGuid(scope[3],source.Identity.DeviceId))) throw new InvalidOperationException("LOCAL_OPERATIONAL_SCOPE_MISMATCH");
            foreach (var card in source.Products)
            {
                // Products deleted locally are skipped so a bootstrap does not bring them back.
                if (await Scalar(c,"SELECT 1 FROM products WHERE product_id=$id AND sync_state='DELETED'",ct,tx,("$id",card.Id))!=null) continue;
                // Products with any outbox entry not yet SYNCED keep their local edits instead of
                // being overwritten by the server card; the null-coalesce treats a missing count
                // as zero.
                if (Convert.ToInt32(await Scalar(c,"SELECT count(*) FROM product_outbox WHERE entity_id=$id AND state!='SYNCED'",ct,tx,("$id",card.Id))??0)>0) continue;
                var guarded = await GuardedCard(c,tx,card,ct);
                var bootstrapSequence = CursorSequence(source.ResumeCursor);
                var projected = await WithInventory(c,tx,guarded,bootstrapSequence,ct);
                // Written as SYNCED with both the server version and the local version set to the
                // card's version, so no outbox work is implied for it.
                await UpsertCard(c,tx,projected,"SYNCED",projected.Version,projected.Version,projected.WebshopEnabled,ct);
                await RecordInventoryAuthorityIfNewer(c,tx,guarded.Id,guarded.AvailableQuantity,bootstrapSequence,ct);
            }
            // On conflict the identity columns and data_epoch are left as first written, and
            // last_sequence takes the larger value, so the sequence never moves backwards; for
            // example a stored 120 with a cursor yielding 100 stays 120.
            await Cmd(c,tx,"INSERT INTO terminal_scope(singleton,tenant_id,store_id,terminal_id,device_id,identity_json,resume_cursor,last_sequence,data_epoch,updated_at) VALUES(1,$tenant,$store,$terminal,$device,$identity,$cursor,$sequence,'LOCAL_FIRST_V1',$at) ON CONFLICT(singleton) DO UPDATE SET identity_json=excluded.identity_json,resume_cursor=excluded.resume_cursor,last_sequence=max(terminal_scope.last_sequence,excluded.last_sequence),updated_at=excluded.updated_at",ct,("$tenant",source.Identity.TenantId),("$store",source.Identity.StoreId),("$terminal",source.Identity.TerminalId),("$device",source.Identity.DeviceId),("$identity",JsonSerializer.Serialize(source.Identity,Json)),("$cursor",source.ResumeCursor),("$sequence",CursorSequence(source.ResumeCursor)),("$at",UtcNow()));
            // The manifest is written inside the same transaction as the cards, so VerifyAsync
            // sees counts and a hash that match the committed data.
            await WriteManifest(c,tx,ct); await tx.CommitAsync(ct);
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Returns where a paged bootstrap stands; progress for a different identity is discarded along
    /// with its staged items, so a device handed to another terminal starts over instead of
    /// failing.
    /// </summary>
    public async Task<LocalBootstrapCheckpoint> BeginOrResumeBootstrapAsync(DeviceBootstrapIdentity identity, CancellationToken ct = default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct); await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            var row = await Row(c,tx,"SELECT tenant_id,store_id,terminal_id,device_id,next_page_token,resume_cursor,complete,total_items FROM bootstrap_progress WHERE singleton=1",ct);
            if (row is not null && (!SameGuid(row[0],identity.TenantId) || !SameGuid(row[1],identity.StoreId) || !SameGuid(row[2],identity.TerminalId) || !SameGuid(row[3],identity.DeviceId)))
            {
                await Cmd(c,tx,"DELETE FROM bootstrap_stage",ct);
                await Cmd(c,tx,"DELETE FROM bootstrap_progress",ct);
                row = null;
            }
            if (row is null)
            {
                await Cmd(c,tx,"INSERT INTO bootstrap_progress VALUES(1,$tenant,$store,$terminal,$device,NULL,NULL,0,0,$at)",ct,("$tenant",identity.TenantId),("$store",identity.StoreId),("$terminal",identity.TerminalId),("$device",identity.DeviceId),("$at",UtcNow()));
                await tx.CommitAsync(ct);
                // A fresh checkpoint: not complete, no page token or cursor, zero processed and
                // zero total.
                return new(true,false,null,null,0,0);
            }
            // Counts distinct staged rows keyed by record kind and entity id, so items repeated
            // across retried pages are counted once.
            var processed = Convert.ToInt32(await Scalar(c,"SELECT count(*) FROM bootstrap_stage",ct,tx));
            await tx.CommitAsync(ct);
            return new(true, Convert.ToInt32(row[6])==1, row[4] is DBNull ? null : (string)row[4], row[5] is DBNull ? null : (string)row[5], processed, Convert.ToInt32(row[7]));
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Unlike BeginOrResumeBootstrapAsync, an identity mismatch here throws instead of resetting,
    /// so a page can only land in the bootstrap that was started for it.
    /// </summary>
    public async Task<LocalBootstrapCheckpoint> StageBootstrapPageAsync(DeviceBootstrapIdentity identity, BootstrapPage page, CancellationToken ct = default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct); await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            var progress = await Row(c,tx,"SELECT tenant_id,store_id,terminal_id,device_id FROM bootstrap_progress WHERE singleton=1",ct) ?? throw new InvalidOperationException("LOCAL_BOOTSTRAP_NOT_STARTED");
            if (!SameGuid(progress[0],identity.TenantId) || !SameGuid(progress[1],identity.StoreId) || !SameGuid(progress[2],identity.TerminalId) || !SameGuid(progress[3],identity.DeviceId)) throw new InvalidOperationException("LOCAL_BOOTSTRAP_SCOPE_MISMATCH");
            // Upserting on kind and entity id makes replaying the same page harmless; a later
            // version of an item replaces the earlier payload.
            foreach (var x in page.Items) await Cmd(c,tx,"INSERT INTO bootstrap_stage VALUES($kind,$id,$version,$payload) ON CONFLICT(record_kind,entity_id) DO UPDATE SET entity_version=excluded.entity_version,payload_json=excluded.payload_json",ct,("$kind",x.RecordKind),("$id",x.EntityId),("$version",x.EntityVersion),("$payload",x.PayloadJson));
            // Progress takes the page's values wholesale, so the last staged page decides the
            // token, cursor, completion flag and total.
            await Cmd(c,tx,"UPDATE bootstrap_progress SET next_page_token=$token,resume_cursor=$cursor,complete=$complete,total_items=$total,updated_at=$at WHERE singleton=1",ct,("$token",page.NextPageToken),("$cursor",page.ResumeCursor),("$complete",page.Complete),("$total",page.TotalItems),("$at",UtcNow()));
            var processed = Convert.ToInt32(await Scalar(c,"SELECT count(*) FROM bootstrap_stage",ct,tx));
            await tx.CommitAsync(ct); return new(true, page.Complete, page.NextPageToken, page.ResumeCursor, processed, page.TotalItems);
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Read-only and not gated by the semaphore; it refuses to return anything until a page marked
    /// complete has been staged.
    /// </summary>
    public async Task<(IReadOnlyList<BootstrapItem> Items, string? ResumeCursor)> ReadStagedBootstrapAsync(CancellationToken ct = default)
    {
        await using var c = await Open(ct);
        var progress = await Row(c,null,"SELECT complete,resume_cursor FROM bootstrap_progress WHERE singleton=1",ct) ?? throw new InvalidOperationException("LOCAL_BOOTSTRAP_NOT_STARTED");
        if (Convert.ToInt32(progress[0])!=1) throw new InvalidOperationException("LOCAL_BOOTSTRAP_INCOMPLETE");
        var rows = await Rows(c,null,"SELECT record_kind,entity_id,entity_version,payload_json FROM bootstrap_stage ORDER BY record_kind,entity_id",ct);
        // Entity ids are parsed as Guids, so a staged id that is not a Guid makes this throw;
        // items come back ordered by record kind and then id.
        return (rows.Select(x => new BootstrapItem((string)x[0],Guid.Parse((string)x[1]),Convert.ToInt64(x[2]),(string)x[3])).ToArray(), progress[1] is DBNull ? null : (string)progress[1]);
    }

    /// <summary>
    /// Clears staging and progress together; afterwards ReadStagedBootstrapAsync throws
    /// LOCAL_BOOTSTRAP_NOT_STARTED and no incomplete progress blocks BootstrapMaterializedAsync.
    /// </summary>
    public async Task CompleteBootstrapAsync(CancellationToken ct = default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            await Cmd(c,tx,"DELETE FROM bootstrap_stage",ct);
            await Cmd(c,tx,"DELETE FROM bootstrap_progress",ct);
            await tx.CommitAsync(ct);
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Returns null when nothing has been bootstrapped yet, but throws when a stored scope belongs
    /// to a different identity.
    /// </summary>
    public async Task<LocalOperationalSnapshot?> LoadAsync(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId, CancellationToken ct = default)
    {
        await using var c = await Open(ct);
        var scope = await Row(c,null,"SELECT tenant_id,store_id,terminal_id,device_id,identity_json,resume_cursor,last_sequence FROM terminal_scope WHERE singleton=1",ct);
        if (scope is null) return null;
        if (!SameGuid(scope[0],tenantId)||!SameGuid(scope[1],storeId)||!SameGuid(scope[2],terminalId)||!SameGuid(scope[3],deviceId)) throw new InvalidOperationException("LOCAL_OPERATIONAL_SCOPE_MISMATCH");
        var identity = JsonSerializer.Deserialize<DeviceBootstrapIdentity>((string)scope[4],Json)??throw new InvalidOperationException("LOCAL_IDENTITY_INVALID");
        // Locally deleted products are left out, and the webshop_enabled column replaces whatever
        // flag the stored card JSON holds.
        var products = (await Rows(c,null,"SELECT card_json,webshop_enabled FROM products WHERE sync_state<>'DELETED' ORDER BY product_id",ct)).Select(x => (JsonSerializer.Deserialize<ProductCardModel>((string)x[0],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID")) with { WebshopEnabled=Convert.ToInt32(x[1])==1 }).ToArray();
        return new(identity,products,scope[5] is DBNull ? null : (string)scope[5],Convert.ToInt64(scope[6]));
    }

    public async Task<bool> BootstrapMaterializedAsync(CancellationToken ct = default)
    {
        await using var c = await Open(ct);
        // True only when a scope and a manifest exist and no bootstrap progress row is still
        // incomplete; having no progress row at all counts as finished.
        var r = await Scalar(c,"SELECT CASE WHEN EXISTS(SELECT 1 FROM terminal_scope WHERE singleton=1) AND EXISTS(SELECT 1 FROM manifest WHERE singleton=1) AND NOT EXISTS(SELECT 1 FROM bootstrap_progress WHERE complete=0) THEN 1 ELSE 0 END",ct);
        return Convert.ToInt32(r)==1;
    }

    /// <summary>
    /// Checks run from cheapest to most specific and stop at the first failure: file presence,
    /// SQLite quick_check, scope, sale-abandonment consistency, then manifest against live data.
    /// </summary>
    public async Task<LocalOperationalIntegrity> VerifyAsync(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId, CancellationToken ct = default)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        // Checked before opening because the connection string uses ReadWriteCreate, which would
        // otherwise create an empty database here.
        if (!File.Exists(path)) return new(LocalOperationalHealth.ABSENT,0,0,0,0,0,"LOCAL_DB_ABSENT",started.Elapsed);
        try
        {
            await using var c = await Open(ct);
            // quick_check yields the single value ok only when it finds no problem; anything else
            // means the file itself cannot be relied on.
            if (Convert.ToString(await Scalar(c,"PRAGMA quick_check",ct)) != "ok") return new(LocalOperationalHealth.RECOVERY_REQUIRED,0,0,0,0,0,"SQLITE_INTEGRITY_FAILED",started.Elapsed);
            var scope = await Row(c,null,"SELECT tenant_id,store_id,terminal_id,device_id,last_sequence FROM terminal_scope WHERE singleton=1",ct);
            if (scope is null) return new(LocalOperationalHealth.ABSENT,0,0,0,0,0,"LOCAL_SCOPE_ABSENT",started.Elapsed);
            if (!SameGuid(scope[0],tenantId)||!SameGuid(scope[1],storeId)||!SameGuid(scope[2],terminalId)||!SameGuid(scope[3],deviceId)) return new(LocalOperationalHealth.RECOVERY_REQUIRED,0,0,0,0,0,"LOCAL_SCOPE_MISMATCH",started.Elapsed);
            // The business database is expected as offline.db beside this file.
            var businessPath = Path.Combine(Path.GetDirectoryName(path)!, "offline.db");
            if (File.Exists(businessPath) && !(await SaleAbandonmentCoordinator.ReadinessAsync(businessPath,path,ct)).Consistent)
                return new(LocalOperationalHealth.RECOVERY_REQUIRED,0,0,Convert.ToInt64(scope[4]),0,0,"SALE_ABANDONMENT_RECOVERY_REQUIRED",started.Elapsed);
            // With no business database present, any leftover abandonment marker still forces
            // recovery; the table's existence is tested first because InitializeAsync does not
            // create it.
            if (!File.Exists(businessPath) && Convert.ToInt64(await Scalar(c,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='sale_abandonment_markers'",ct)) > 0
                && Convert.ToInt64(await Scalar(c,"SELECT count(*) FROM sale_abandonment_markers",ct)) > 0)
                return new(LocalOperationalHealth.RECOVERY_REQUIRED,0,0,Convert.ToInt64(scope[4]),0,0,"SALE_ABANDONMENT_RECOVERY_REQUIRED",started.Elapsed);
            // Pending counts outbox rows in PENDING, SYNCING or RETRY, and open conflicts are
            // those with no resolved_at.
            var counts = await Row(c,null,"SELECT (SELECT count(*) FROM products),(SELECT count(*) FROM barcodes),(SELECT count(*) FROM product_outbox WHERE state IN ('PENDING','SYNCING','RETRY')),(SELECT count(*) FROM product_conflicts WHERE resolved_at IS NULL)",ct) ?? throw new InvalidOperationException();
            var manifest = await Row(c,null,"SELECT product_count,barcode_count,projection_hash FROM manifest WHERE singleton=1",ct);
            var productCount = Convert.ToInt32(counts[0]);
            var barcodeCount = Convert.ToInt32(counts[1]);
            // Recomputed from the live tables on every call so it can be compared with the hash
            // saved by the last manifest write.
            var currentProjectionHash = await ProjectionHash(c,null,ct);
            // Any drift between the stored manifest and live counts or projection hash downgrades
            // to REPAIR_REQUIRED rather than RECOVERY_REQUIRED, since the file itself is readable.
            var health = manifest is null || Convert.ToInt32(manifest[0])!=productCount || Convert.ToInt32(manifest[1])!=barcodeCount || !string.Equals(Convert.ToString(manifest[2]),currentProjectionHash,StringComparison.Ordinal) ? LocalOperationalHealth.REPAIR_REQUIRED : LocalOperationalHealth.HEALTHY;
            // Earlier failure returns report zeros for the counts they never reached, so callers
            // should read counts only together with the health value.
            return new(health,productCount,barcodeCount,Convert.ToInt64(scope[4]),Convert.ToInt32(counts[2]),Convert.ToInt32(counts[3]),health==LocalOperationalHealth.HEALTHY?"LOCAL_INTEGRITY_PASS":"LOCAL_MANIFEST_MISMATCH",started.Elapsed);
        }
        catch (SqliteException) { return new(LocalOperationalHealth.RECOVERY_REQUIRED,0,0,0,0,0,"LOCAL_DB_UNREADABLE",started.Elapsed); }
    }
}
