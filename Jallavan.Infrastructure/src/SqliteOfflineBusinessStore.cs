using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public sealed class SqliteOfflineBusinessStore : IOfflineBusinessStore, IOfflineConvergenceStore
{
    /// <summary>
    /// Highest schema version this code understands: InitializeAsync rejects a file recording a
    /// higher version and raises a lower one to this value.
    /// </summary>
    public const int SchemaVersion = 2;
    /// <summary>
    /// maximumQueuedOperations caps outbox rows that are neither accepted nor abandoned,
    /// minimumFreeBytes is the free-space floor checked before local writes, and availableBytes is
    /// the free-space probe, called with the database path.
    /// </summary>
    private readonly string connectionString; private readonly string databasePath; private readonly IOfflinePayloadProtector protector; private readonly IClock clock; private readonly int maximumQueuedOperations; private readonly long minimumFreeBytes; private readonly Func<string, long> availableBytes;
    /// <summary>
    /// Defaults allow 10,000 queued operations and require 64 * 1024 * 1024 = 67,108,864 free
    /// bytes. When no probe is given, the free space of the drive that holds the database path is
    /// used.
    /// </summary>
    public SqliteOfflineBusinessStore(string databasePath, IOfflinePayloadProtector protector, IClock clock, int maximumQueuedOperations = 10_000, long minimumFreeBytes = 64 * 1024 * 1024, Func<string, long>? availableBytes = null)
    {
        var path = OfflineDataPath.Validate(databasePath);
        // The parent directory is created before any connection exists, because opening in
        // ReadWriteCreate mode creates the database file but not a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // maximumQueuedOperations must be at least 1 and minimumFreeBytes zero or more. This check
        // runs after the directory has been created.
        if (maximumQueuedOperations < 1 || minimumFreeBytes < 0) throw new ArgumentOutOfRangeException();
        this.databasePath = path;
        // Every method builds a fresh connection from this string. Pooling keeps reopening cheap,
        // and the shared cache lets connections in the same process share one page cache.
        this.connectionString=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWriteCreate,Cache=SqliteCacheMode.Shared,Pooling=true}.ToString();this.protector=protector;this.clock=clock;this.maximumQueuedOperations=maximumQueuedOperations;this.minimumFreeBytes=minimumFreeBytes;this.availableBytes=availableBytes??(p=>new DriveInfo(Path.GetPathRoot(p)!).AvailableFreeSpace);
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var c=await Open(ct);
        // Every statement uses IF NOT EXISTS, OR IGNORE or a NOT EXISTS guard, so running this
        // again on an existing file leaves its data untouched. A fresh file gets schema version 1
        // and a cursor row of 0. The partial unique index on products allows any number of
        // products without a barcode but only one row per tenant and barcode, which is why product
        // upserts release a barcode before writing it.
        await Exec(c,null,"""
CREATE TABLE IF NOT EXISTS local_schema(version INTEGER NOT NULL CHECK(version>0));
INSERT INTO local_schema(version) SELECT 1 WHERE NOT EXISTS(SELECT 1 FROM local_schema);
CREATE TABLE IF NOT EXISTS authority(terminal_id TEXT PRIMARY KEY,tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,device_id TEXT NOT NULL,cash_session_id TEXT NOT NULL,cash_session_open INTEGER NOT NULL,store_active INTEGER NOT NULL,terminal_active INTEGER NOT NULL,device_active INTEGER NOT NULL,synchronized_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS products(product_id TEXT PRIMARY KEY,tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,version INTEGER NOT NULL,display_name TEXT NOT NULL,barcode TEXT NULL,selling_price TEXT NOT NULL,tax_class_id TEXT NULL,tax_rate TEXT NULL,drs_fee TEXT NOT NULL,drs_quantity TEXT NOT NULL,central_quantity TEXT NOT NULL,local_pending_delta TEXT NOT NULL,known_quantity TEXT NOT NULL,inventory_version INTEGER NOT NULL,active INTEGER NOT NULL,synchronized_at TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ux_products_barcode ON products(tenant_id,barcode) WHERE barcode IS NOT NULL;
CREATE TABLE IF NOT EXISTS terminal_sequences(terminal_id TEXT NOT NULL,sequence_kind TEXT NOT NULL,last_value INTEGER NOT NULL CHECK(last_value>=0),PRIMARY KEY(terminal_id,sequence_kind));
CREATE TABLE IF NOT EXISTS local_sales(sale_id TEXT PRIMARY KEY,tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,terminal_id TEXT NOT NULL,device_id TEXT NOT NULL,cash_session_id TEXT NOT NULL,operation_id TEXT NOT NULL UNIQUE,sale_number TEXT NOT NULL,receipt_id TEXT NOT NULL UNIQUE,receipt_number TEXT NOT NULL,amount TEXT NOT NULL,currency TEXT NOT NULL,occurred_at TEXT NOT NULL,sync_state TEXT NOT NULL,package_cipher BLOB NOT NULL,request_fingerprint TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ux_local_sale_number ON local_sales(tenant_id,store_id,terminal_id,sale_number);
CREATE UNIQUE INDEX IF NOT EXISTS ux_local_receipt_number ON local_sales(tenant_id,store_id,terminal_id,receipt_number);
CREATE TABLE IF NOT EXISTS local_inventory_movements(id TEXT PRIMARY KEY,operation_id TEXT NOT NULL,product_id TEXT NOT NULL,quantity TEXT NOT NULL,before_quantity TEXT NOT NULL,after_quantity TEXT NOT NULL,occurred_at TEXT NOT NULL,UNIQUE(operation_id,product_id));
CREATE TABLE IF NOT EXISTS local_cash_effects(id TEXT PRIMARY KEY,operation_id TEXT NOT NULL UNIQUE,cash_session_id TEXT NOT NULL,payment_id TEXT NOT NULL UNIQUE,amount TEXT NOT NULL,currency TEXT NOT NULL,occurred_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS outbox(id TEXT PRIMARY KEY,operation_id TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,state TEXT NOT NULL,local_sequence INTEGER NOT NULL UNIQUE,request_fingerprint TEXT NOT NULL,payload_cipher BLOB NOT NULL,attempt_count INTEGER NOT NULL DEFAULT 0,created_at TEXT NOT NULL,next_attempt_at TEXT NULL,lease_until TEXT NULL,last_error_code TEXT NULL,last_correlation_id TEXT NULL,accepted_at TEXT NULL);
CREATE INDEX IF NOT EXISTS ix_outbox_delivery ON outbox(state,next_attempt_at,local_sequence);
CREATE TABLE IF NOT EXISTS inventory_acknowledgements(operation_id TEXT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS sync_conflicts(id TEXT PRIMARY KEY,operation_id TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,error_code TEXT NOT NULL,state TEXT NOT NULL,created_at TEXT NOT NULL,resolved_at TEXT NULL,resolution_operation_id TEXT NULL);
CREATE TABLE IF NOT EXISTS stocktake_attempts(attempt_id TEXT PRIMARY KEY,operation_id TEXT NOT NULL UNIQUE,session_id TEXT NOT NULL,line_id TEXT NOT NULL,product_id TEXT NOT NULL,counted_quantity TEXT NOT NULL,actor TEXT NOT NULL,counted_at TEXT NOT NULL,payload_cipher BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS stocktake_lines(line_id TEXT PRIMARY KEY,tenant_id TEXT NOT NULL,store_id TEXT NOT NULL,session_id TEXT NOT NULL,product_id TEXT NOT NULL,tracking_epoch_id TEXT NOT NULL,expected_quantity TEXT NOT NULL,balance_version INTEGER NOT NULL,ledger_sequence INTEGER NOT NULL,product_version INTEGER NOT NULL,active INTEGER NOT NULL,synchronized_at TEXT NOT NULL,UNIQUE(session_id,product_id));
CREATE TABLE IF NOT EXISTS applied_central_changes(sequence INTEGER PRIMARY KEY,record_kind TEXT NOT NULL,entity_id TEXT NOT NULL,entity_version INTEGER NOT NULL,operation_id TEXT NULL,payload_cipher BLOB NOT NULL,origin_store_id TEXT NULL,origin_terminal_id TEXT NULL,origin_device_id TEXT NULL,business_occurred_at TEXT NOT NULL,contract_version INTEGER NOT NULL,applied_at TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS ux_applied_central_change_entity_version ON applied_central_changes(record_kind,entity_id,entity_version);
CREATE TABLE IF NOT EXISTS local_sync_state(singleton INTEGER PRIMARY KEY CHECK(singleton=1),last_applied_sequence INTEGER NOT NULL CHECK(last_applied_sequence>=0));
CREATE TABLE IF NOT EXISTS delivery_diagnostics(queue_id TEXT PRIMARY KEY,reason_code TEXT NULL,http_status INTEGER NULL,observed_at TEXT NOT NULL,command TEXT NOT NULL,endpoint TEXT NOT NULL,retryable INTEGER NOT NULL);
INSERT OR IGNORE INTO local_sync_state(singleton,last_applied_sequence) VALUES(1,0);
""",ct);
        // The version is read back after the DDL. A fresh file therefore reads 1 and is raised to
        // 2 below, while a file that records 3 throws before its recorded version is touched.
        var schemaVersion = Convert.ToInt32(await Scalar(c, null, "SELECT version FROM local_schema LIMIT 1", ct));
        if (schemaVersion > SchemaVersion) throw new InvalidOperationException("OFFLINE_SCHEMA_TOO_NEW");
        if (schemaVersion < 2) await Cmd(c, null, "UPDATE local_schema SET version=$version", ct, ("$version", SchemaVersion));
        // A passive checkpoint copies committed WAL pages into the main file without waiting on
        // readers or writers, so it never blocks startup.
        await Exec(c, null, "PRAGMA wal_checkpoint(PASSIVE);", ct);
    }
    /// <summary>
    /// Returns false when SQLite's quick_check does not answer with the single value "ok".
    /// Otherwise every sale of the terminal must have a sale and receipt number whose trailing
    /// sequences parse and are equal, and the SALE counter must be at least the highest of them, so
    /// the next number Next issues cannot repeat one. Example: a stored S-…-0000000007 /
    /// R-…-0000000007 pair with a counter of 6 gives false.
    /// </summary>
    public async Task<bool> VerifyOwnSequenceAsync(Guid terminal,CancellationToken ct=default){await using var c=await Open(ct);if(!Equals(await Scalar(c,null,"PRAGMA quick_check",ct),"ok"))return false;long max=0;
        foreach(var r in await Rows(c,null,"SELECT sale_number,receipt_number FROM local_sales WHERE terminal_id=$terminal",ct,("$terminal",terminal))){if(!TrySequence((string)r[0],out var s)||!TrySequence((string)r[1],out var rs)||s!=rs)return false;max=Math.Max(max,s);}
        var last=Convert.ToInt64(await Scalar(c,null,"SELECT coalesce(max(last_value),0) FROM terminal_sequences WHERE terminal_id=$terminal AND sequence_kind='SALE'",ct,("$terminal",terminal)));return last>=max;}
    /// <summary>
    /// Upserts the authority row for the terminal and every product in one transaction. A scope
    /// mismatch throws before commit, so nothing from the batch is kept. An existing product keeps
    /// its local_pending_delta, and its known quantity is rebuilt from the new central quantity:
    /// central 10 with a pending delta of -2 gives known 8. A new product starts with delta '0' and
    /// known equal to central.
    /// </summary>
    public async Task SaveAuthorityAsync(OfflineAuthoritySnapshot a, IReadOnlyList<OfflineProductProjection> products, CancellationToken ct = default)
    {
        await using var c=await Open(ct);await using var tx=await c.BeginTransactionAsync(ct);
        await Cmd(c,tx,"INSERT INTO authority VALUES($terminal,$tenant,$store,$device,$session,$open,$sa,$ta,$da,$at) ON CONFLICT(terminal_id) DO UPDATE SET tenant_id=excluded.tenant_id,store_id=excluded.store_id,device_id=excluded.device_id,cash_session_id=excluded.cash_session_id,cash_session_open=excluded.cash_session_open,store_active=excluded.store_active,terminal_active=excluded.terminal_active,device_active=excluded.device_active,synchronized_at=excluded.synchronized_at",ct,
            ("$terminal",a.TerminalId),("$tenant",a.TenantId),("$store",a.StoreId),("$device",a.DeviceId),("$session",a.CashSessionId),("$open",a.CashSessionOpen),("$sa",a.StoreActive),("$ta",a.TerminalActive),("$da",a.DeviceActive),("$at",Utc(a.SynchronizedAtUtc)));
        foreach (var p in products)
        {
            // Each product must belong to the snapshot's tenant and store. The comparison is
            // between Guid values, so stored text format plays no part here.
            if (p.TenantId != a.TenantId || p.StoreId != a.StoreId) throw new InvalidOperationException("OFFLINE_PROJECTION_SCOPE_MISMATCH");
            // A barcode moving to this product is first taken from any other product in the same
            // tenant and store, so the insert or update below does not hit the unique barcode
            // index.
            await ReleasePreviousBarcodeOwner(c, tx, p, ct);
            await Cmd(c,tx,
            "INSERT INTO products(product_id,tenant_id,store_id,version,display_name,barcode,selling_price,tax_class_id,tax_rate,drs_fee,drs_quantity,central_quantity,local_pending_delta,known_quantity,inventory_version,active,synchronized_at) VALUES($id,$tenant,$store,$version,$name,$barcode,$price,$taxid,$taxrate,$drs,$drsq,$qty,'0',$qty,$iv,$active,$at) ON CONFLICT(product_id) DO UPDATE SET version=excluded.version,display_name=excluded.display_name,barcode=excluded.barcode,selling_price=excluded.selling_price,tax_class_id=excluded.tax_class_id,tax_rate=excluded.tax_rate,drs_fee=excluded.drs_fee,drs_quantity=excluded.drs_quantity,central_quantity=excluded.central_quantity,known_quantity=CAST(excluded.central_quantity AS NUMERIC)+CAST(products.local_pending_delta AS NUMERIC),inventory_version=excluded.inventory_version,active=excluded.active,synchronized_at=excluded.synchronized_at",ct,
            ("$id",p.ProductId),("$tenant",p.TenantId),("$store",p.StoreId),("$version",p.ProductVersion),("$name",p.DisplayName),("$barcode",p.Barcode),("$price",D(p.SellingPriceBrutto)),("$taxid",p.TaxClassId),("$taxrate",p.TaxRate is null?null:D(p.TaxRate.Value)),("$drs",D(p.DrsFee)),("$drsq",D(p.DrsQuantityPerUnit)),("$qty",D(p.KnownQuantity)),("$iv",p.InventoryProjectionVersion),("$active",p.Active),("$at",Utc(p.SynchronizedAtUtc)));
        }
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Applies a local stock change and queues it for delivery. A zero delta or an empty operation
    /// or product id is rejected. A repeat of the same operation with the same content changes
    /// nothing and returns the current known quantity, while the same operation with different
    /// content throws. The result carries the inventory version read before the change and a
    /// revision of 0.
    /// </summary>
    public async Task<OfflineLocalInventory> CommitInventoryAdjustmentAsync(OfflineInventoryAdjustmentContract adjustment, CancellationToken ct = default)
    {
        if (adjustment.OperationId == Guid.Empty || adjustment.ProductId == Guid.Empty || adjustment.Delta == 0) throw new InvalidOperationException("OFFLINE_INVENTORY_ADJUSTMENT_INVALID");
        // The free-space check runs before any connection opens, so low storage throws an
        // IOException without touching the file.
        EnsureStorageAvailable();
        var json=System.Text.Json.JsonSerializer.Serialize(adjustment);
        // The fingerprint hashes the adjustment with OccurredAtUtc fixed at the Unix epoch. A
        // retry that differs only in its timestamp therefore counts as the same request.
        var fingerprint=Hash(System.Text.Json.JsonSerializer.Serialize(adjustment with { OccurredAtUtc = DateTimeOffset.UnixEpoch }));
        // The operation id in "N" form (32 hex digits without hyphens) is the associated data.
        // ReadPayloadAsync rebuilds the same bytes from the outbox row's operation id to decrypt.
        var cipher=protector.Protect(Encoding.UTF8.GetBytes(json),Encoding.UTF8.GetBytes(adjustment.OperationId.ToString("N")));
        // A serializable transaction keeps the idempotency lookup, the scope check and the writes
        // below on one consistent view of the file.
        await using var connection=await Open(ct);await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var prior=await Scalar(connection,transaction,"SELECT request_fingerprint FROM outbox WHERE operation_id=$op",ct,("$op",adjustment.OperationId));
        if(prior is not null&&(string)prior!=fingerprint)throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
        var scope=await Row(connection,transaction,"SELECT tenant_id,store_id,terminal_id,device_id FROM authority LIMIT 1",ct)??throw new InvalidOperationException("OFFLINE_AUTHORITY_UNAVAILABLE");
        // Stored ids were written by Cmd as Guid.ToString() text, so comparing with ToString() of
        // the contract ids matches the same format.
        if((string)scope[0]!=adjustment.TenantId.ToString()||(string)scope[1]!=adjustment.StoreId.ToString()||(string)scope[2]!=adjustment.TerminalId.ToString()||(string)scope[3]!=adjustment.DeviceId.ToString())throw new InvalidOperationException("OFFLINE_PROJECTION_SCOPE_MISMATCH");
        var product=await Row(connection,transaction,"SELECT known_quantity,inventory_version FROM products WHERE product_id=$product",ct,("$product",adjustment.ProductId))??throw new InvalidOperationException("OFFLINE_PRODUCT_UNKNOWN");
        // known_quantity is text written with the invariant culture by D, so it is parsed back
        // with the same culture.
        var before=decimal.Parse((string)product[0],CultureInfo.InvariantCulture);
        // Only the first commit of an operation moves stock. A matching replay skips straight to
        // commit and reports the stored quantity.
        if(prior is null)
        {
            // Capacity is counted inside the serializable transaction, so the count and the new
            // outbox row belong to the same state.
            await EnsureQueueCapacity(connection,ct,transaction);
            // Known quantity and pending delta move by the same amount. Example: known 10 with a
            // delta of -3 gives known 7, and the pending delta drops by 3.
            var after=before+adjustment.Delta;await Cmd(connection,transaction,"UPDATE products SET known_quantity=$after,local_pending_delta=CAST(local_pending_delta AS NUMERIC)+$delta WHERE product_id=$product",ct,("$after",D(after)),("$delta",D(adjustment.Delta)),("$product",adjustment.ProductId));
            // The movement stores the negated delta, the same sign convention sale movements use
            // for a sold quantity. When the central side confirms, AcknowledgeInventoryAsync adds
            // this value back to the pending delta: a delta of -3 is stored as 3, and -3 + 3
            // returns the delta to 0.
            await Cmd(connection,transaction,"INSERT INTO local_inventory_movements VALUES($id,$op,$product,$quantity,$before,$after,$at)",ct,("$id",Guid.CreateVersion7()),("$op",adjustment.OperationId),("$product",adjustment.ProductId),("$quantity",D(-adjustment.Delta)),("$before",D(before)),("$after",D(after)),("$at",Utc(adjustment.OccurredAtUtc)));
            // OUTBOX is one counter per terminal shared by every outbox kind. ClaimAsync delivers
            // in this order.
            var seq=await Next(connection,transaction,adjustment.TerminalId,"OUTBOX",ct);
            await Cmd(connection,transaction,"INSERT INTO outbox(id,operation_id,kind,state,local_sequence,request_fingerprint,payload_cipher,created_at) VALUES($id,$op,'INVENTORY_ADJUSTMENT','PENDING',$sequence,$fp,$payload,$at)",ct,("$id",Guid.CreateVersion7()),("$op",adjustment.OperationId),("$sequence",seq),("$fp",fingerprint),("$payload",cipher),("$at",Utc(clock.UtcNow)));
            before=after;
        }
        // The second value is the inventory version read before the update. The quantity is the
        // new one for a first commit and the stored one for a replay.
        await transaction.CommitAsync(ct);return new OfflineLocalInventory(adjustment.ProductId,before,Convert.ToInt64(product[1]),0);
    }
    /// <summary>
    /// Does nothing for a blank barcode or an inactive product. Otherwise every other product in
    /// the same tenant and store carrying that barcode loses it and is set inactive, so only the
    /// incoming product stays sellable under that code.
    /// </summary>
    private static async Task ReleasePreviousBarcodeOwner(SqliteConnection c, DbTransaction tx, OfflineProductProjection product, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(product.Barcode) || !product.Active) return;
        await Cmd(c,tx,
            "UPDATE products SET barcode=NULL,active=0 WHERE tenant_id=$tenant AND store_id=$store AND barcode=$barcode AND product_id<>$id",ct,
            ("$tenant",product.TenantId),("$store",product.StoreId),("$barcode",product.Barcode),("$id",product.ProductId));
    }
    /// <summary>
    /// Wraps the single product in a one-element list and takes the batch path.
    /// </summary>
    public Task RefreshProductSaleAuthorityAsync(OfflineProductProjection p, CancellationToken ct=default)=>RefreshProductSaleAuthoritiesAsync([p],ct);
    /// <summary>
    /// Runs the shared refresh in its own transaction. CommitCashSaleAsync calls the same refresh
    /// inside its sale transaction instead.
    /// </summary>
    public async Task RefreshProductSaleAuthoritiesAsync(IReadOnlyList<OfflineProductProjection> products, CancellationToken ct=default){await using var c=await Open(ct);await using var tx=await c.BeginTransactionAsync(ct);await RefreshProductSaleAuthoritiesInTransactionAsync(c,tx,products,ct);await tx.CommitAsync(ct);}
    /// <summary>
    /// Unlike SaveAuthorityAsync, this never changes central_quantity, known_quantity,
    /// local_pending_delta or inventory_version of an existing product. The insert does nothing
    /// when the row exists, and the update only sets the price, tax, deposit, naming, barcode and
    /// active fields, so stock already adjusted by pulls and acknowledgements stays as it is. A new
    /// product gets its quantity as both central and known.
    /// </summary>
    private static async Task RefreshProductSaleAuthoritiesInTransactionAsync(SqliteConnection c, DbTransaction tx, IReadOnlyList<OfflineProductProjection> products, CancellationToken ct)
    {
        // Scope comes from the first authority row. With no row the refresh throws before any
        // product is written.
        var scope=await Row(c,tx,"SELECT tenant_id,store_id FROM authority LIMIT 1",ct)??throw new InvalidOperationException("OFFLINE_AUTHORITY_UNAVAILABLE");
        foreach(var p in products){
            if(!string.Equals((string)scope[0],p.TenantId.ToString(),StringComparison.Ordinal)||!string.Equals((string)scope[1],p.StoreId.ToString(),StringComparison.Ordinal))throw new InvalidOperationException("OFFLINE_PROJECTION_SCOPE_MISMATCH");
            await ReleasePreviousBarcodeOwner(c,tx,p,ct);
            // The positional VALUES list depends on the column order of the products table as
            // created in InitializeAsync.
            await Cmd(c,tx,"INSERT INTO products VALUES($id,$tenant,$store,$version,$name,$barcode,$price,$taxid,$rate,$fee,$units,$quantity,'0',$quantity,$inventory,$active,$at) ON CONFLICT(product_id) DO NOTHING",ct,("$id",p.ProductId),("$tenant",p.TenantId),("$store",p.StoreId),("$version",p.ProductVersion),("$name",p.DisplayName),("$barcode",p.Barcode),("$price",D(p.SellingPriceBrutto)),("$taxid",p.TaxClassId),("$rate",p.TaxRate is null?null:D(p.TaxRate.Value)),("$fee",D(p.DrsFee)),("$units",D(p.DrsQuantityPerUnit)),("$quantity",D(p.KnownQuantity)),("$inventory",p.InventoryProjectionVersion),("$active",p.Active),("$at",Utc(p.SynchronizedAtUtc)));
            await Cmd(c,tx,"UPDATE products SET version=$version,display_name=$name,barcode=$barcode,selling_price=$price,tax_class_id=$taxid,tax_rate=$taxrate,drs_fee=$drs,drs_quantity=$drsq,active=$active,synchronized_at=$at WHERE product_id=$id",ct,("$version",p.ProductVersion),("$name",p.DisplayName),("$barcode",p.Barcode),("$price",D(p.SellingPriceBrutto)),("$taxid",p.TaxClassId),("$taxrate",p.TaxRate is null?null:D(p.TaxRate.Value)),("$drs",D(p.DrsFee)),("$drsq",D(p.DrsQuantityPerUnit)),("$active",p.Active),("$at",Utc(p.SynchronizedAtUtc)),("$id",p.ProductId));
        }
    }
    /// <summary>
    /// Finds the sale id for the operation and then calls ReadCashSaleAsync, which opens a second
    /// connection. Returns null when no sale has that operation and throws for an abandoned one.
    /// </summary>
    public async Task<OfflineCashSaleContract?> ReadCashSaleByOperationAsync(Guid operationId, CancellationToken ct = default)
    {await using var c=await Open(ct);var saleId=await Scalar(c,null,"SELECT sale_id FROM local_sales WHERE operation_id=$op",ct,("$op",operationId));return saleId is null?null:await ReadCashSaleAsync(Guid.Parse((string)saleId),ct);}
    /// <summary>
    /// Every line is validated before its upsert, and one invalid line throws before commit, so the
    /// whole batch is dropped. On conflict the tenant, store, session, product and epoch of the
    /// first write stay, and only the expected quantity, versions, active flag and sync time are
    /// replaced.
    /// </summary>
    public async Task SaveStocktakeAuthorityAsync(IReadOnlyList<OfflineStocktakeLineProjection> lines,CancellationToken ct=default){await using var c=await Open(ct);await using var tx=await c.BeginTransactionAsync(ct);foreach(var f in lines){
        if(f.TenantId==Guid.Empty||f.StoreId==Guid.Empty||f.SessionId==Guid.Empty||f.LineId==Guid.Empty||f.ProductId==Guid.Empty||f.TrackingEpochId==Guid.Empty||f.ExpectedQuantity<0||f.BalanceVersion<1||f.LedgerSequence<1||f.ProductVersion<1)throw new InvalidOperationException("OFFLINE_STOCKTAKE_AUTHORITY_INVALID");
        await Cmd(c,tx,"INSERT INTO stocktake_lines VALUES($line,$tenant,$store,$session,$product,$epoch,$expected,$balance,$ledger,$version,$active,$at) ON CONFLICT(line_id) DO UPDATE SET expected_quantity=excluded.expected_quantity,balance_version=excluded.balance_version,ledger_sequence=excluded.ledger_sequence,product_version=excluded.product_version,active=excluded.active,synchronized_at=excluded.synchronized_at",ct,("$line",f.LineId),("$tenant",f.TenantId),("$store",f.StoreId),("$session",f.SessionId),("$product",f.ProductId),("$epoch",f.TrackingEpochId),("$expected",D(f.ExpectedQuantity)),("$balance",f.BalanceVersion),("$ledger",f.LedgerSequence),("$version",f.ProductVersion),("$active",f.Active),("$at",Utc(f.SynchronizedAtUtc)));}
        await tx.CommitAsync(ct);}
    public Task<OfflineCommitResult> CommitCashSaleAsync(OfflineCashSaleContract input, CancellationToken ct = default) =>
        CommitCashSaleAsync(input, null, ct);
    /// <summary>
    /// Checks run in this order: package preconditions, remediation readiness, free storage, then
    /// queue capacity on the open connection, before the serializable transaction starts. Inside
    /// it, a known operation returns its stored result. A new sale has its authority and product
    /// versions checked, stock moved per product, numbers issued, and the encrypted package written
    /// to both the sale and the outbox.
    /// </summary>
    public async Task<OfflineCommitResult> CommitCashSaleAsync(OfflineCashSaleContract input, IReadOnlyList<OfflineProductProjection>? productSnapshots, CancellationToken ct = default)
    {
        OfflineSalePreconditions.Validate(input);Validate(input);if(!(await ReadRemediationReadinessAsync(ct)).Consistent)throw new InvalidOperationException("SALE_ABANDONMENT_RECOVERY_REQUIRED");EnsureStorageAvailable();await using var c=await Open(ct);await EnsureQueueCapacity(c,ct);await using var tx=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // The operation id decides replay: if it already has a sale, no new numbers or stock
        // movements are produced.
        var existing=await Row(c,tx,"SELECT sale_id,receipt_id,sale_number,receipt_number,request_fingerprint,package_cipher,sync_state FROM local_sales WHERE operation_id=$op",ct,("$op",input.OperationId));
        // This fingerprint leaves out per-attempt ids, numbers and times. It is the value kept in
        // local_sales.request_fingerprint for later replay checks.
        var initialFp=RequestFingerprint(input);
        if(existing is not null)
        {
            // An abandoned sale cannot be replayed under the same operation id.
            if((string)existing[6]=="ABANDONED")throw new InvalidOperationException("ABANDONED_SALE_MUST_NOT_BE_RETRIED");
            // When the stored fingerprint differs, the stored package is decrypted and
            // fingerprinted again with the current normalization. Only a second mismatch is
            // treated as reuse of the key for different content.
            if((string)existing[4]!=initialFp){
                var packageCipher=(byte[])existing[5];
                var packageAad=Encoding.UTF8.GetBytes(input.OperationId.ToString("N"));
                var plain=protector.Unprotect(packageCipher,packageAad);
                try{
                    var parsed=OfflineCashSaleContract.Parse(Encoding.UTF8.GetString(plain));
                    if(RequestFingerprint(parsed)!=initialFp)throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                }finally{CryptographicOperations.ZeroMemory(plain);}
            }
            // Replay returns the stored ids and numbers with the replay flag set. The transaction
            // is disposed without commit, so nothing is written.
            return new(input.OperationId,Guid.Parse((string)existing[0]),Guid.Parse((string)existing[1]),(string)existing[2],(string)existing[3],true);
        }
        var scope=await Row(c,tx,"SELECT tenant_id,store_id,device_id,cash_session_id,cash_session_open,store_active,terminal_active,device_active FROM authority WHERE terminal_id=$terminal",ct,("$terminal",input.TerminalId))??throw new InvalidOperationException("OFFLINE_AUTHORITY_UNAVAILABLE");
        // The terminal's authority row must match tenant, store, device and cash session, and its
        // four flags (session open, store, terminal and device active) must each be 1.
        if((string)scope[0]!=input.TenantId.ToString()||(string)scope[1]!=input.StoreId.ToString()||(string)scope[2]!=input.DeviceId.ToString()||(string)scope[3]!=input.CashSessionId.ToString()||Convert.ToInt64(scope[4])!=1||Convert.ToInt64(scope[5])!=1||Convert.ToInt64(scope[6])!=1||Convert.ToInt64(scope[7])!=1)throw new InvalidOperationException("OFFLINE_CASH_SESSION_OR_DEVICE_INVALID");
        if(productSnapshots is not null){
            // Each snapshot must be in scope, active, and match a non-open-item line on product
            // id, version and base unit price. An empty list passes this check and refreshes
            // nothing.
            if(productSnapshots.Any(p=>p.TenantId!=input.TenantId||p.StoreId!=input.StoreId||!p.Active||!input.Lines.Any(x=>!x.IsOpenItem&&x.ProductId==p.ProductId&&x.ProductVersion==p.ProductVersion&&x.BaseUnitPriceBrutto==p.SellingPriceBrutto)))throw new InvalidOperationException("OFFLINE_PROJECTION_SCOPE_MISMATCH");
            await RefreshProductSaleAuthoritiesInTransactionAsync(c,tx,productSnapshots,ct);
        }
        // Open items are not tracked in stock. Lines of the same product are grouped and handled
        // in product id order, so the stock updates and movement rows follow a fixed order.
        foreach(var group in input.Lines.Where(x=>!x.IsOpenItem).GroupBy(x=>x.ProductId).OrderBy(x=>x.Key))
        {
            _=group.First();
            // Any product group containing a line that uses a shared promotion quota rejects the
            // whole sale.
            if(group.Any(x=>x.UsesSharedPromotionQuota))throw new InvalidOperationException("OFFLINE_SHARED_PROMOTION_UNAVAILABLE");
            var p=await Row(c,tx,"SELECT version,known_quantity,active FROM products WHERE product_id=$id AND tenant_id=$tenant AND store_id=$store",ct,("$id",group.Key),("$tenant",input.TenantId),("$store",input.StoreId))??throw new InvalidOperationException("OFFLINE_PRODUCT_UNKNOWN");
            // The stored product must be active, and every line must carry the exact stored
            // product version. One mismatch in any group throws and rolls back earlier groups.
            if(Convert.ToInt64(p[2])!=1||group.Any(x=>x.ProductVersion!=Convert.ToInt64(p[0])))throw new InvalidOperationException("OFFLINE_PRODUCT_STALE_OR_INACTIVE");
            // Quantities of a product's lines are summed. Example: lines of 2 and 1 against known
            // 10 give quantity 3 and after 7, and the pending delta then drops by 3.
            var quantity=group.Sum(x=>x.Quantity);var before=decimal.Parse((string)p[1],CultureInfo.InvariantCulture);var after=before-quantity;
            await Cmd(c,tx,"UPDATE products SET known_quantity=$after,local_pending_delta=CAST(local_pending_delta AS NUMERIC)-$quantity WHERE product_id=$id",ct,("$after",D(after)),("$quantity",D(quantity)),("$id",group.Key));
            await Cmd(c,tx,"INSERT INTO local_inventory_movements VALUES($id,$op,$product,$quantity,$before,$after,$at)",ct,("$id",Guid.CreateVersion7()),("$op",input.OperationId),("$product",group.Key),("$quantity",D(quantity)),("$before",D(before)),("$after",D(after)),("$at",Utc(input.OccurredAtUtc)));
        }
        // SALE is a separate counter from OUTBOX. Both numbers take the same value padded to ten
        // digits, so sequence 42 gives S-<prefix>-0000000042 and R-<prefix>-0000000042, the
        // pairing VerifyOwnSequenceAsync and ObservedSequence check.
        var sequence=await Next(c,tx,input.TerminalId,"SALE",ct);
        var prefix=OfflineDocumentNumbers.DevicePrefix(input.DeviceId);
        var sale=input with{SaleNumber="S-"+prefix+"-"+sequence.ToString("D10"),ReceiptNumber="R-"+prefix+"-"+sequence.ToString("D10")};
        // The numbered sale is serialized once. Its hash becomes the outbox fingerprint, and the
        // same ciphertext is stored in both local_sales and outbox.
        var canonical=sale.CanonicalJson();
        var fp=Hash(canonical);
        var aad=Encoding.UTF8.GetBytes(input.OperationId.ToString("N"));
        var encrypted=protector.Protect(Encoding.UTF8.GetBytes(canonical),aad);
        // local_sales keeps initialFp, the number-free fingerprint, so the replay comparison above
        // uses the same normalization. The outbox keeps the hash of the full numbered package.
        await Cmd(c,tx,"INSERT INTO local_sales VALUES($sale,$tenant,$store,$terminal,$device,$session,$op,$number,$receipt,$receiptNumber,$amount,$currency,$at,'PENDING',$payload,$fp)",ct,
            ("$sale",sale.SaleId),("$tenant",sale.TenantId),("$store",sale.StoreId),("$terminal",sale.TerminalId),("$device",sale.DeviceId),("$session",sale.CashSessionId),("$op",sale.OperationId),("$number",sale.SaleNumber),("$receipt",sale.ReceiptId),("$receiptNumber",sale.ReceiptNumber),("$amount",D(sale.FinalPayableTotal)),("$currency",sale.Currency),("$at",Utc(sale.OccurredAtUtc)),("$payload",encrypted),("$fp",initialFp));
        // A cash effect is recorded only when the payment method equals CASH, ignoring case. Other
        // methods change stock and queue the sale without touching the cash session.
        if(sale.PaymentMethod.Equals("CASH",StringComparison.OrdinalIgnoreCase))await Cmd(c,tx,"INSERT INTO local_cash_effects VALUES($id,$op,$session,$payment,$amount,$currency,$at)",ct,("$id",Guid.CreateVersion7()),("$op",sale.OperationId),("$session",sale.CashSessionId),("$payment",sale.PaymentId),("$amount",D(sale.FinalPayableTotal)),("$currency",sale.Currency),("$at",Utc(sale.OccurredAtUtc)));
        var queueId=Guid.CreateVersion7();
        var queueSequence=await Next(c,tx,input.TerminalId,"OUTBOX",ct);
        // Exchanges and ordinary cash sales share the outbox path and differ only in the kind
        // column.
        await Cmd(c,tx,"INSERT INTO outbox(id,operation_id,kind,state,local_sequence,request_fingerprint,payload_cipher,created_at) VALUES($id,$op,$kind,'PENDING',$sequence,$fp,$payload,$at)",ct,
            ("$id",queueId),("$op",sale.OperationId),("$kind",sale.IsExchange?"EXCHANGE":"CASH_SALE"),("$sequence",queueSequence),("$fp",fp),("$payload",encrypted),("$at",Utc(clock.UtcNow)));
        await tx.CommitAsync(ct);
        return new(sale.OperationId,sale.SaleId,sale.ReceiptId,sale.SaleNumber,sale.ReceiptNumber,false);
    }
    /// <summary>
    /// Decrypts and parses the stored package, wiping the plaintext bytes afterwards. Returns null
    /// for an unknown sale id and throws for an empty id or an abandoned sale, so an abandoned sale
    /// never yields a receipt.
    /// </summary>
    public async Task<OfflineCashSaleContract?> ReadCashSaleAsync(Guid saleId,CancellationToken ct=default){
        if(saleId==Guid.Empty)throw new ArgumentException("SALE_ID_REQUIRED",nameof(saleId));await using var c=await Open(ct);
        var r=await Row(c,null,"SELECT operation_id,package_cipher FROM local_sales WHERE sale_id=$sale",ct,("$sale",saleId));if(r is null)return null;
        if(await Scalar(c,null,"SELECT sync_state FROM local_sales WHERE sale_id=$sale",ct,("$sale",saleId))as string=="ABANDONED")throw new InvalidOperationException("OFFLINE_SALE_ABANDONED_NO_OPERATIONAL_RECEIPT");
        var operationId=Guid.Parse((string)r[0]);var aad=Encoding.UTF8.GetBytes(operationId.ToString("N"));var plain=protector.Unprotect((byte[])r[1],aad);
        try{return OfflineCashSaleContract.Parse(Encoding.UTF8.GetString(plain));}finally{CryptographicOperations.ZeroMemory(plain);}}
    /// <summary>
    /// Accepts 1 to 1000 and returns non-abandoned sales newest first. occurred_at is round-trip
    /// UTC text of fixed width, so ordering the text also orders by time.
    /// </summary>
    public async Task<IReadOnlyList<OfflineCashSaleContract>> ReadCashSalesAsync(int maximum=200,CancellationToken ct=default){if(maximum is<1 or>1000)throw new ArgumentOutOfRangeException(nameof(maximum));
        await using var c=await Open(ct);var rows=await Rows(c,null,"SELECT operation_id,package_cipher FROM local_sales WHERE sync_state<>'ABANDONED' ORDER BY occurred_at DESC LIMIT $maximum",ct,("$maximum",maximum));var sales=new List<OfflineCashSaleContract>(rows.Count);
        foreach(var row in rows){var operationId=Guid.Parse((string)row[0]);var aad=Encoding.UTF8.GetBytes(operationId.ToString("N"));var plain=protector.Unprotect((byte[])row[1],aad);
            try{sales.Add(OfflineCashSaleContract.Parse(Encoding.UTF8.GetString(plain)));}finally{CryptographicOperations.ZeroMemory(plain);}}
        return sales;}
    /// <summary>
    /// Returns false without opening the file when fewer than one product is expected. The ids are
    /// compared through Same, which parses the stored text, and the count of active in-scope
    /// products must reach expectedProductCount.
    /// </summary>
    public async Task<bool>HasCashSaleAuthorityAsync(OfflineAuthoritySnapshot authority,int expectedProductCount,CancellationToken ct=default){
        if(expectedProductCount<1)return false;await using var c=await Open(ct);var r=await Row(c,null,"SELECT tenant_id,store_id,device_id,cash_session_id,cash_session_open,store_active,terminal_active,device_active,(SELECT count(*) FROM products WHERE tenant_id=$tenant AND store_id=$store AND active=1) FROM authority WHERE terminal_id=$terminal",ct,("$tenant",authority.TenantId),("$store",authority.StoreId),("$terminal",authority.TerminalId));
        return r is not null&&Same(r[0],authority.TenantId)&&Same(r[1],authority.StoreId)&&Same(r[2],authority.DeviceId)&&Same(r[3],authority.CashSessionId)&&Convert.ToInt64(r[4])==1&&Convert.ToInt64(r[5])==1&&Convert.ToInt64(r[6])==1&&Convert.ToInt64(r[7])==1&&Convert.ToInt64(r[8])>=expectedProductCount;
    }
    /// <summary>
    /// The attempt must match its stocktake line on every scope and version field, and the line
    /// must be active. Both inserts use OR IGNORE, so repeating the same attempt or operation id
    /// leaves the existing rows unchanged. The plaintext JSON is hashed for the outbox fingerprint,
    /// and its ciphertext is shared by both tables.
    /// </summary>
    public async Task AppendStocktakeAttemptAsync(OfflineStocktakeCountAttemptContract a,CancellationToken ct=default){
        if(a.ContractVersion!=1||a.AttemptId==Guid.Empty||a.OperationId==Guid.Empty||a.CountedQuantity<0||a.ExpectedQuantity<0||a.BalanceVersion<1||a.LedgerSequence<1||a.TrackingEpochId==Guid.Empty||a.ProductVersion<1)throw new ArgumentException("OFFLINE_STOCKTAKE_ATTEMPT_INVALID");EnsureStorageAvailable();
        var json=System.Text.Json.JsonSerializer.Serialize(a);var op=Encoding.UTF8.GetBytes(a.OperationId.ToString("N"));var encrypted=protector.Protect(Encoding.UTF8.GetBytes(json),op);
        // Capacity is checked on the connection before the transaction starts, unlike the
        // inventory adjustment path, which checks inside its transaction.
        await using var c=await Open(ct);await EnsureQueueCapacity(c,ct);await using var tx=await c.BeginTransactionAsync(ct);
        var scoped=await Row(c,tx,"SELECT tenant_id,store_id,session_id,product_id,tracking_epoch_id,expected_quantity,balance_version,ledger_sequence,product_version,active FROM stocktake_lines WHERE line_id=$line",ct,("$line",a.LineId))??throw new InvalidOperationException("OFFLINE_STOCKTAKE_AUTHORITY_UNAVAILABLE");
        // The expected quantity is compared as a decimal parsed from stored text, so trailing
        // zeros in either form do not cause a mismatch.
        if((string)scoped[0]!=a.TenantId.ToString()||(string)scoped[1]!=a.StoreId.ToString()||(string)scoped[2]!=a.SessionId.ToString()||(string)scoped[3]!=a.ProductId.ToString()||(string)scoped[4]!=a.TrackingEpochId.ToString()||decimal.Parse((string)scoped[5],CultureInfo.InvariantCulture)!=a.ExpectedQuantity||Convert.ToInt64(scoped[6])!=a.BalanceVersion||Convert.ToInt64(scoped[7])!=a.LedgerSequence||Convert.ToInt64(scoped[8])!=a.ProductVersion||Convert.ToInt64(scoped[9])!=1)throw new InvalidOperationException("OFFLINE_STOCKTAKE_AUTHORITY_STALE");
        await Cmd(c,tx,"INSERT OR IGNORE INTO stocktake_attempts VALUES($id,$op,$session,$line,$product,$qty,$actor,$at,$payload)",ct,("$id",a.AttemptId),("$op",a.OperationId),("$session",a.SessionId),("$line",a.LineId),("$product",a.ProductId),("$qty",D(a.CountedQuantity)),("$actor",a.Actor),("$at",Utc(a.CountedAtUtc)),("$payload",encrypted));
        var seq=await Next(c,tx,a.TerminalId,"OUTBOX",ct);
        await Cmd(c,tx,"INSERT OR IGNORE INTO outbox(id,operation_id,kind,state,local_sequence,request_fingerprint,payload_cipher,created_at) VALUES($id,$op,'STOCKTAKE_COUNT_ATTEMPT','PENDING',$seq,$fp,$payload,$at)",ct,("$id",Guid.CreateVersion7()),("$op",a.OperationId),("$seq",seq),("$fp",Hash(json)),("$payload",encrypted),("$at",Utc(clock.UtcNow)));
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Takes 1 to 200 rows and a positive lease. Returns an empty list without any write while
    /// remediation readiness is not consistent. Due PENDING and RETRY_DELAYED rows are claimed in
    /// local_sequence order, set IN_FLIGHT with a lease end, and have their attempt count raised.
    /// </summary>
    public async Task<IReadOnlyList<OfflineQueueItem>> ClaimAsync(int maximum,TimeSpan lease,CancellationToken ct=default)
    {
        if(maximum is<1 or>200||lease<=TimeSpan.Zero)throw new ArgumentOutOfRangeException();
        if(!(await ReadRemediationReadinessAsync(ct)).Consistent)return [];
        await using var c=await Open(ct);await using var tx=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var now=clock.UtcNow;
        // next_attempt_at and now are both round-trip UTC text, so comparing the text compares the
        // times. A null next_attempt_at is due at once.
        var rows=await Rows(c,tx,"SELECT id,operation_id,kind,state,attempt_count,created_at,next_attempt_at,last_error_code,last_correlation_id FROM outbox WHERE state IN ('PENDING','RETRY_DELAYED') AND (next_attempt_at IS NULL OR next_attempt_at<=$now) ORDER BY local_sequence LIMIT $max",ct,("$now",Utc(now)),("$max",maximum));
        foreach(var r in rows)await Cmd(c,tx,"UPDATE outbox SET state='IN_FLIGHT',lease_until=$lease,attempt_count=attempt_count+1 WHERE id=$id",ct,("$lease",Utc(now+lease)),("$id",(string)r[0]));
        await tx.CommitAsync(ct);
        // Items are mapped from rows read before the update, so they report the pre-claim state
        // and attempt count.
        return rows.Select(Map).ToArray();}
    /// <summary>
    /// Throws KeyNotFoundException for an unknown queue id. The decrypted bytes are wiped once the
    /// string is built.
    /// </summary>
    public async Task<string> ReadPayloadAsync(Guid queueId,CancellationToken ct=default)
    {await using var c=await Open(ct);var r=await Row(c,null,"SELECT operation_id,payload_cipher FROM outbox WHERE id=$id",ct,("$id",queueId))??throw new KeyNotFoundException();var plain=protector.Unprotect((byte[])r[1],Encoding.UTF8.GetBytes(Guid.Parse((string)r[0]).ToString("N")));try{return Encoding.UTF8.GetString(plain);}finally{CryptographicOperations.ZeroMemory(plain);}}
    public async Task CompleteAsync(Guid queueId,OfflineTransportResult result,DateTimeOffset now,CancellationToken ct=default)
    {await using var c=await Open(ct);await using var tx=await c.BeginTransactionAsync(ct);
        // Unknown ids throw, and an item already in a state LocalSaleLifecycle treats as terminal
        // is left unchanged, so a late or repeated report cannot overwrite a final outcome.
        if(LocalSaleLifecycle.IsTerminal(await Scalar(c,tx,"SELECT state FROM outbox WHERE id=$id",ct,("$id",queueId))as string??throw new KeyNotFoundException("OFFLINE_QUEUE_ITEM_NOT_FOUND")))return;
        // REPLAYED is stored as ACCEPTED, and PROTOCOL_BLOCKED as DEAD_LETTER. Any other
        // disposition value throws.
        var state=result.Disposition switch{OfflineDeliveryDisposition.ACCEPTED or OfflineDeliveryDisposition.REPLAYED=>"ACCEPTED",OfflineDeliveryDisposition.RETRY=>"RETRY_DELAYED",OfflineDeliveryDisposition.AUTH_BLOCKED=>"AUTH_BLOCKED",OfflineDeliveryDisposition.CONFLICT=>"CONFLICT",OfflineDeliveryDisposition.REJECTED=>"REJECTED",OfflineDeliveryDisposition.PROTOCOL_BLOCKED=>"DEAD_LETTER",_=>throw new ArgumentOutOfRangeException()};
        // With an anchor, the movement is acknowledged (added back to the pending delta once), the
        // central quantity is taken only if its version is not older than the stored one, and the
        // known quantity is rebuilt either way. Example: pending -3 plus movement 3 gives 0, and
        // central 7 at version 5 gives known 7.
        if(state=="ACCEPTED"&&result.Inventory is {} anchor){var operationId=Guid.Parse((string)await Scalar(c,tx,"SELECT operation_id FROM outbox WHERE id=$id",ct,("$id",queueId))!);await AcknowledgeInventoryAsync(c,tx,operationId,anchor.ProductId,ct);await Cmd(c,tx,"UPDATE products SET central_quantity=$quantity,inventory_version=$version WHERE product_id=$product AND inventory_version<=$version",ct,("$quantity",D(anchor.Quantity)),("$version",anchor.Version),("$product",anchor.ProductId));await Cmd(c,tx,"UPDATE products SET known_quantity=CAST(central_quantity AS NUMERIC)+CAST(local_pending_delta AS NUMERIC) WHERE product_id=$product",ct,("$product",anchor.ProductId));}
        // The attempt count was already raised by ClaimAsync. The delay is 2^min(8, attempts)
        // seconds, capped at 300: one attempt waits 2 seconds, three wait 8, and eight or more
        // wait 256.
        var attempts=Convert.ToInt32(await Scalar(c,tx,"SELECT attempt_count FROM outbox WHERE id=$id",ct,("$id",queueId)));var delay=TimeSpan.FromSeconds(Math.Min(300,Math.Pow(2,Math.Min(8,attempts))));
        // next_attempt_at is set only for RETRY_DELAYED and accepted_at only for ACCEPTED. Both
        // are cleared otherwise, and the lease is always cleared.
        await Cmd(c,tx,"UPDATE outbox SET state=$state,lease_until=NULL,next_attempt_at=$next,last_error_code=$error,last_correlation_id=$correlation,accepted_at=$accepted WHERE id=$id",ct,("$state",state),("$next",state=="RETRY_DELAYED"?Utc(now+delay):null),("$error",result.ErrorCode),("$correlation",result.CorrelationId),("$accepted",state=="ACCEPTED"?Utc(now):null),("$id",queueId));
        // sync_conflicts has one row per operation, so repeated conflict reports add nothing after
        // the first. An absent error code is stored as INVENTORY_CONFLICT.
        if(state=="CONFLICT")await Cmd(c,tx,"INSERT OR IGNORE INTO sync_conflicts VALUES($id,(SELECT operation_id FROM outbox WHERE id=$queue),'INVENTORY',$error,'OPEN',$at,NULL,NULL)",ct,("$id",Guid.CreateVersion7()),("$queue",queueId),("$error",result.ErrorCode??"INVENTORY_CONFLICT"),("$at",Utc(now)));
        // Only final outcomes are copied to the sale's sync_state. RETRY_DELAYED and AUTH_BLOCKED
        // leave the sale as it was.
        if(state is "ACCEPTED" or "CONFLICT" or "REJECTED" or "DEAD_LETTER")await Cmd(c,tx,"UPDATE local_sales SET sync_state=$state WHERE operation_id=(SELECT operation_id FROM outbox WHERE id=$id)",ct,("$state",state),("$id",queueId));
        // One diagnostic row per queue item is upserted. The reason code is passed through
        // OfflineRejectionReasons.Safe, and retryable is true only for RETRY_DELAYED. On conflict
        // the command and endpoint columns keep their first values.
        await Cmd(c,tx,"INSERT INTO delivery_diagnostics VALUES($id,$reason,$status,$at,'OFFLINE_SYNC_DELIVERY','/api/v1/sync/push',$retry) ON CONFLICT(queue_id) DO UPDATE SET reason_code=excluded.reason_code,http_status=excluded.http_status,observed_at=excluded.observed_at,retryable=excluded.retryable",ct,("$id",queueId),("$reason",OfflineRejectionReasons.Safe(result.ReasonCode)),("$status",result.HttpStatus),("$at",Utc(now)),("$retry",state=="RETRY_DELAYED"));
        await tx.CommitAsync(ct);}
    /// <summary>
    /// Reads the cursor from the singleton row that InitializeAsync creates at 0.
    /// </summary>
    public async Task<long>LastAppliedSequenceAsync(CancellationToken ct=default){await using var c=await Open(ct);return Convert.ToInt64(await Scalar(c,null,"SELECT last_applied_sequence FROM local_sync_state WHERE singleton=1",ct));}
    /// <summary>
    /// The outbox state wins over the sale's own sync_state. Imported remote sales have no outbox
    /// row, so their stored state is used. REJECTED and DEAD_LETTER are reported as
    /// RECOVERY_REQUIRED, and they and CONFLICT get the do-not-retry guidance; ACCEPTED and
    /// ABANDONED get NONE, and anything else is told to wait for sync.
    /// </summary>
    public async Task<OfflineSaleSyncStatus?>ReadSaleSyncStatusAsync(Guid saleId,CancellationToken ct=default){await using var c=await Open(ct);var r=await Row(c,null,"SELECT s.operation_id,coalesce(o.state,s.sync_state),o.last_error_code,d.reason_code,o.last_correlation_id FROM local_sales s LEFT JOIN outbox o ON o.operation_id=s.operation_id LEFT JOIN delivery_diagnostics d ON d.queue_id=o.id WHERE s.sale_id=$sale",ct,("$sale",saleId));if(r is null)return null;var rawState=(string)r[1];var corrupted=rawState is "REJECTED" or "DEAD_LETTER";var retryable=LocalSaleLifecycle.IsRetryable(rawState);return new(saleId,Guid.Parse((string)r[0]),corrupted?"RECOVERY_REQUIRED":rawState,r[2] is DBNull?null:(string)r[2],r[3] is DBNull?null:(string)r[3],r[4] is DBNull?null:(string)r[4],retryable,corrupted||rawState=="CONFLICT"?"REVIEW_BUSINESS_DISPOSITION_DO_NOT_RETRY":rawState is "ACCEPTED" or "ABANDONED"?"NONE":"WAIT_FOR_SYNC");}
    /// <summary>
    /// Full application: remote sales of this store are imported and every record kind is recorded.
    /// </summary>
    public Task<OfflineChangeApplyResult>ApplyChangePageAsync(SyncPullPage page,CancellationToken ct=default)=>ApplyChangePageCoreAsync(page,true,ct);
    /// <summary>
    /// Inventory-only application: only SALE and PRODUCT_INVENTORY records are processed, and
    /// remote sale packages are not imported.
    /// </summary>
    public Task<OfflineChangeApplyResult>ApplyInventoryChangePageAsync(SyncPullPage page,CancellationToken ct=default)=>ApplyChangePageCoreAsync(page,false,ct);
    /// <summary>
    /// Sets the cursor only while it is still 0 and no sale exists locally. Otherwise the call
    /// changes nothing, so a cursor in use is never moved back.
    /// </summary>
    public async Task InitializeInventoryCursorAsync(long sequence,CancellationToken ct=default)
    {await using var connection=await Open(ct);await Cmd(connection,null,"UPDATE local_sync_state SET last_applied_sequence=$sequence WHERE singleton=1 AND last_applied_sequence=0 AND NOT EXISTS(SELECT 1 FROM local_sales)",ct,("$sequence",sequence));}
    public async Task<IReadOnlyList<OfflineLocalInventory>>ReadLocalInventoryAsync(CancellationToken ct=default)
    {await using var connection=await Open(ct);await using var transaction=await connection.BeginTransactionAsync(ct);
        // The revision is the highest outbox sequence plus the applied cursor, so it grows when a
        // local operation is queued or a central change is applied. Example: outbox sequence 12
        // and cursor 40 give 52.
        var revision=Convert.ToInt64(await Scalar(connection,transaction,"SELECT coalesce((SELECT max(local_sequence) FROM outbox),0)+(SELECT last_applied_sequence FROM local_sync_state WHERE singleton=1)",ct));
        // Only products with at least one local movement are returned. Reading inside one
        // transaction keeps the revision and quantities consistent with each other.
        var rows=await Rows(connection,transaction,"SELECT product_id,known_quantity,inventory_version FROM products WHERE product_id IN (SELECT DISTINCT product_id FROM local_inventory_movements)",ct);
        await transaction.CommitAsync(ct);
        // Convert.ToString accepts the quantity whatever storage class the reader hands back,
        // before it is parsed as an invariant decimal.
        return rows.Select(row=>new OfflineLocalInventory(Guid.Parse((string)row[0]),decimal.Parse(Convert.ToString(row[1],CultureInfo.InvariantCulture)!,CultureInfo.InvariantCulture),Convert.ToInt64(row[2]),revision)).ToArray();}
    private async Task<OfflineChangeApplyResult> ApplyChangePageCoreAsync(SyncPullPage page,bool importRemoteSales,CancellationToken ct)
    {
        // A page that asks for resync throws with its minimum available cursor, or its next cursor
        // when that is absent. Items must already arrive in ascending sequence order: the page is
        // compared against its own sorted copy.
        if(page.RequiresResync)throw new SyncResyncRequiredException(page.MinimumAvailableCursor??page.NextCursor);var ordered=page.Items.OrderBy(x=>x.Sequence).ToArray();
        // A sequence below 1 or a contract version above 2 rejects the page before any write.
        if(!ordered.SequenceEqual(page.Items)||ordered.Any(x=>x.Sequence<1||x.ContractVersion>2))throw new InvalidOperationException("CENTRAL_CHANGE_PAGE_INVALID");
        await using var c=await Open(ct);await using var tx=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var authority=await Row(c,tx,"SELECT tenant_id,store_id,terminal_id,device_id FROM authority LIMIT 1",ct)??throw new InvalidOperationException("OFFLINE_AUTHORITY_UNAVAILABLE");
        var localStore=Guid.Parse((string)authority[1]);int applied=0,duplicates=0,echoes=0;
        // through starts at the stored cursor and only ever grows, so a page of old sequences
        // cannot move the cursor back.
        var through=Convert.ToInt64(await Scalar(c,tx,"SELECT last_applied_sequence FROM local_sync_state WHERE singleton=1",ct));
        foreach(var change in ordered){
            // In inventory-only mode, other kinds only move the cursor past them and are not
            // recorded.
            if(!importRemoteSales&&change.RecordKind!="SALE"&&change.RecordKind!="PRODUCT_INVENTORY"){through=Math.Max(through,change.Sequence);continue;}
            var existing=await Row(c,tx,"SELECT record_kind,entity_id,entity_version FROM applied_central_changes WHERE sequence=$sequence",ct,("$sequence",change.Sequence));
            // A sequence already recorded must carry the same kind, entity and version, or the
            // page throws. A match counts as a duplicate and is skipped.
            if(existing is not null){if((string)existing[0]!=change.RecordKind||(string)existing[1]!=change.EntityId.ToString()||Convert.ToInt64(existing[2])!=change.EntityVersion)throw new InvalidOperationException("CENTRAL_SEQUENCE_REUSE_MISMATCH");duplicates++;through=Math.Max(through,change.Sequence);continue;}
            // In inventory-only mode, the same kind, entity and version recorded under a different
            // sequence also counts as a duplicate.
            if(!importRemoteSales&&Convert.ToInt64(await Scalar(c,tx,"SELECT count(*) FROM applied_central_changes WHERE record_kind=$kind AND entity_id=$entity AND entity_version=$version",ct,("$kind",change.RecordKind),("$entity",change.EntityId),("$version",change.EntityVersion)))>0){duplicates++;through=Math.Max(through,change.Sequence);continue;}
            string? echoedState=change.OperationId is Guid echoedOperationId
                ?await Scalar(c,tx,"SELECT sync_state FROM local_sales WHERE operation_id=$op",ct,("$op",echoedOperationId))as string
                :null;
            // A central effect for a locally abandoned sale throws, rolling back the whole page
            // including changes applied before it.
            if(echoedState=="ABANDONED")throw new InvalidOperationException("ABANDONED_SALE_SERVER_EFFECT_REQUIRES_REVIEW");
            // own is true whenever any local_sales row has the operation id, which includes remote
            // sales imported by earlier pages.
            bool own=change.OperationId is Guid ownOperation&&Convert.ToInt64(await Scalar(c,tx,"SELECT count(*) FROM local_sales WHERE operation_id=$operation",ct,("$operation",ownOperation)))>0;if(own)echoes++;
            // Sale records are acted on only when they originate from this terminal's store. Sales
            // of other stores are just recorded below.
            if(change.RecordKind=="SALE"&&change.OriginStoreId==localStore){
                using var json=JsonDocument.Parse(change.PayloadJson);var root=json.RootElement;
                // A missing InventoryConflict property counts as no conflict.
                var conflict=root.TryGetProperty("InventoryConflict",out var item)&&item.GetBoolean();
                if(own)await Cmd(c,tx,"UPDATE local_sales SET sync_state=$state WHERE operation_id=$operation",ct,("$state",conflict?"CONFLICT":"ACCEPTED"),("$operation",change.OperationId!.Value));
                if(importRemoteSales&&!own&&root.TryGetProperty("SalePackage",out var package)&&package.ValueKind==JsonValueKind.Object){
                    // A remote sale needs its operation, terminal and device ids to be checked
                    // against the package.
                    if(change.OperationId is null||change.OriginTerminalId is null||change.OriginDeviceId is null)throw new InvalidOperationException("REMOTE_SALE_ORIGIN_MISSING");
                    var remote=OfflineCashSaleContract.Parse(package.GetRawText());var tenant=Guid.Parse((string)authority[0]);
                    // The package must agree with the change on sale id, operation and origin, and
                    // with the local authority on tenant and store.
                    if(remote.TenantId!=tenant||remote.StoreId!=localStore||remote.SaleId!=change.EntityId||remote.OperationId!=change.OperationId||remote.TerminalId!=change.OriginTerminalId||remote.DeviceId!=change.OriginDeviceId)throw new InvalidOperationException("REMOTE_SALE_SCOPE_MISMATCH");
                    Validate(remote);var existingSale=await Row(c,tx,"SELECT operation_id FROM local_sales WHERE sale_id=$sale",ct,("$sale",remote.SaleId));
                    // A sale id already stored under a different operation throws. The same
                    // pairing falls through to an insert that OR IGNORE turns into a no-op.
                    if(existingSale is not null&&!string.Equals((string)existingSale[0],remote.OperationId.ToString(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("REMOTE_SALE_IDENTITY_COLLISION");
                    var canonical=remote.CanonicalJson();var encrypted=protector.Protect(Encoding.UTF8.GetBytes(canonical),Encoding.UTF8.GetBytes(remote.OperationId.ToString("N")));
                    await Cmd(c,tx,"INSERT OR IGNORE INTO local_sales VALUES($sale,$tenant,$store,$terminal,$device,$session,$op,$number,$receipt,$receiptNumber,$amount,$currency,$at,'ACCEPTED',$payload,$fp)",ct,("$sale",remote.SaleId),("$tenant",remote.TenantId),("$store",remote.StoreId),("$terminal",remote.TerminalId),("$device",remote.DeviceId),("$session",remote.CashSessionId),("$op",remote.OperationId),("$number",remote.SaleNumber),("$receipt",remote.ReceiptId),("$receiptNumber",remote.ReceiptNumber),("$amount",D(remote.FinalPayableTotal)),("$currency",remote.Currency),("$at",Utc(remote.OccurredAtUtc)),("$payload",encrypted),("$fp",Hash(canonical)));
                    // A remote sale numbered for this terminal raises the SALE counter to its
                    // sequence, so the next locally issued number is higher.
                    var terminal=Guid.Parse((string)authority[2]);if(remote.TerminalId==terminal)await Advance(c,tx,terminal,"SALE",ObservedSequence(remote,terminal),ct);
                }
                // Read once per change before the anchor loop. Within one change, every product
                // with a movement gets it added back, even after the first one has inserted the
                // acknowledgement row.
                var acknowledged=own&&await Scalar(c,tx,"SELECT 1 FROM inventory_acknowledgements WHERE operation_id=$op",ct,("$op",change.OperationId!.Value))!=null;
                if((importRemoteSales||own)&&root.TryGetProperty("InventoryAnchors",out var inventory)&&inventory.ValueKind==JsonValueKind.Array)
                    foreach(var row in inventory.EnumerateArray()){
                        var product=row.GetProperty("ProductId").GetGuid();var quantity=row.GetProperty("Quantity").GetDecimal();var version=row.GetProperty("InventoryProjectionVersion").GetInt64();
                        // For an own sale not yet acknowledged, the stored movement is added back to
                        // the pending delta for that product, because the central anchor below
                        // already includes it.
                        if(own&&!acknowledged&&(await Scalar(c,tx,"SELECT quantity FROM local_inventory_movements WHERE operation_id=$operation AND product_id=$product",ct,("$operation",change.OperationId!.Value),("$product",product)))is string movement){await Cmd(c,tx,"UPDATE products SET local_pending_delta=CAST(local_pending_delta AS NUMERIC)+$quantity WHERE product_id=$product",ct,("$quantity",movement),("$product",product));await Cmd(c,tx,"INSERT OR IGNORE INTO inventory_acknowledgements VALUES($op)",ct,("$op",change.OperationId!.Value));}
                        // The anchor is taken only for this store and only when its version is not
                        // older than the stored one. The known quantity is rebuilt from whichever
                        // central quantity remains.
                        await Cmd(c,tx,"UPDATE products SET central_quantity=$quantity,inventory_version=$version WHERE product_id=$product AND store_id=$store AND inventory_version<=$version",ct,("$quantity",D(quantity)),("$version",version),("$product",product),("$store",localStore));
                        await Cmd(c,tx,"UPDATE products SET known_quantity=CAST(central_quantity AS NUMERIC)+CAST(local_pending_delta AS NUMERIC) WHERE product_id=$product",ct,("$product",product));
                    }
            }
            if(change.RecordKind=="PRODUCT_INVENTORY"&&change.OriginStoreId==localStore){
                using var json=JsonDocument.Parse(change.PayloadJson);
                // When the payload names an adjustment queued here, it is acknowledged and its
                // outbox row is marked accepted whatever state it was in. A missing movement for
                // this entity throws and rolls back the page.
                if(json.RootElement.TryGetProperty("AdjustmentOperationId",out var adjustmentOperation))
                {
                    var operation=adjustmentOperation.GetGuid();
                    if(await Scalar(c,tx,"SELECT 1 FROM outbox WHERE operation_id=$op AND kind='INVENTORY_ADJUSTMENT'",ct,("$op",operation))!=null)
                    {
                        await AcknowledgeInventoryAsync(c,tx,operation,change.EntityId,ct);
                        await Cmd(c,tx,"UPDATE outbox SET state='ACCEPTED',last_error_code=NULL,next_attempt_at=NULL,lease_until=NULL,accepted_at=$at WHERE operation_id=$op",ct,("$op",operation),("$at",Utc(clock.UtcNow)));
                    }
                }
                var quantity=json.RootElement.GetProperty("Quantity").GetDecimal();
                // Same version guard as for sale anchors. The known quantity is computed from the
                // incoming quantity in the same statement, so it is only written when the guard
                // passes.
                await Cmd(c,tx,"UPDATE products SET central_quantity=$quantity,known_quantity=CAST($quantity AS NUMERIC)+CAST(local_pending_delta AS NUMERIC),inventory_version=$version WHERE product_id=$product AND store_id=$store AND inventory_version<=$version",ct,("$quantity",D(quantity)),("$version",change.EntityVersion),("$product",change.EntityId),("$store",localStore));
            }
            // Each recorded payload is encrypted with "central-change:" plus its sequence as
            // associated data, for example "central-change:17", which ties the ciphertext to its
            // row.
            var key=Encoding.UTF8.GetBytes("central-change:"+change.Sequence);
            var payload=protector.Protect(Encoding.UTF8.GetBytes(change.PayloadJson),key);
            // The business time falls back to the server commit time when the change carries none.
            await Cmd(c,tx,"INSERT INTO applied_central_changes VALUES($sequence,$kind,$entity,$version,$operation,$payload,$store,$terminal,$device,$occurred,$contract,$at)",ct,
                ("$sequence",change.Sequence),("$kind",change.RecordKind),("$entity",change.EntityId),("$version",change.EntityVersion),("$operation",change.OperationId),("$payload",payload),("$store",change.OriginStoreId),("$terminal",change.OriginTerminalId),("$device",change.OriginDeviceId),("$occurred",Utc(change.BusinessOccurredAtUtc??change.ServerCommittedAtUtc)),("$contract",change.ContractVersion),("$at",Utc(clock.UtcNow)));
            through=Math.Max(through,change.Sequence);applied++;
        }
        // The guard only lets the cursor move forward, even if another writer has already advanced
        // it.
        await Cmd(c,tx,"UPDATE local_sync_state SET last_applied_sequence=$sequence WHERE singleton=1 AND last_applied_sequence<=$sequence",ct,("$sequence",through));
        await tx.CommitAsync(ct);return new(through,applied,duplicates,echoes);
    }
    /// <summary>
    /// Returns expired IN_FLIGHT rows to PENDING without changing their attempt count. Rows whose
    /// sale is abandoned stay in flight. The expiry test compares round-trip UTC text.
    /// </summary>
    public async Task RecoverExpiredLeasesAsync(DateTimeOffset now,CancellationToken ct=default){await using var c=await Open(ct);
        await Cmd(c,null,"UPDATE outbox SET state='PENDING',lease_until=NULL WHERE state='IN_FLIGHT' AND lease_until<$now AND NOT EXISTS(SELECT 1 FROM local_sales s WHERE s.operation_id=outbox.operation_id AND s.sync_state='ABANDONED')",ct,("$now",Utc(now)));
    }
    /// <summary>
    /// Each id is updated on its own without a transaction. Only IN_FLIGHT rows change, so unknown
    /// ids or items already completed are ignored.
    /// </summary>
    public async Task ReleaseClaimsAsync(IReadOnlyList<Guid> queueIds,CancellationToken ct=default){await using var connection=await Open(ct);foreach(var id in queueIds)await Cmd(connection,null,"UPDATE outbox SET state='PENDING',lease_until=NULL WHERE id=$id AND state='IN_FLIGHT'",ct,("$id",id));}
    /// <summary>
    /// Readiness is computed from this file together with operational-v1.db in the same directory.
    /// SQLite, JSON and invalid-operation errors become a fixed not-consistent result, so
    /// ClaimAsync returns nothing, CommitCashSaleAsync refuses and HasUnresolvedCashSalesAsync
    /// reports true. Other exceptions propagate.
    /// </summary>
    public async Task<SaleRemediationReadiness>ReadRemediationReadinessAsync(CancellationToken ct=default){
        try{return await SaleAbandonmentCoordinator.ReadinessAsync(databasePath,Path.Combine(Path.GetDirectoryName(databasePath)!,"operational-v1.db"),ct);}
        catch(Exception ex)when(ex is SqliteException or JsonException or InvalidOperationException)
        {
            return new SaleRemediationReadiness(false,1,0);
        }
    }
    /// <summary>
    /// Counts outbox rows per state. Pending includes IN_FLIGHT, and conflicts take the larger of
    /// open conflict rows and CONFLICT outbox rows: two open rows and one CONFLICT row give 2. The
    /// oldest pending time covers states that need sync plus CONFLICT. The last figure adds
    /// readiness incompletes to rows in states LocalSaleLifecycle does not know.
    /// </summary>
    public async Task<OfflineQueueSummary>SummaryAsync(CancellationToken ct=default){await using var c=await Open(ct);
        var rows=await Rows(c,null,"SELECT state,count(*),min(created_at) FROM outbox GROUP BY state",ct);
        static int n(IReadOnlyList<object?[]> rows,string state)=>rows.Where(x=>(string)x[0]! ==state).Sum(x=>Convert.ToInt32(x[1]));
        var pending=rows.Where(x=>LocalSaleLifecycle.RequiresSync((string)x[0]!)||(string)x[0]! =="CONFLICT").Select(x=>x[2] is DBNull?(DateTimeOffset?)null:DateTimeOffset.Parse((string)x[2]!,null,DateTimeStyles.RoundtripKind)).ToArray();
        var readiness=await ReadRemediationReadinessAsync(ct);
        var localOpen=Convert.ToInt32(await Scalar(c,null,"SELECT count(*) FROM sync_conflicts WHERE state='OPEN'",ct));
        var anomalies=rows.Where(x=>!LocalSaleLifecycle.IsKnown((string)x[0]!)).Sum(x=>Convert.ToInt32(x[1]));
        var pendingCount=n(rows,"PENDING")+n(rows,"IN_FLIGHT");
        var retryCount=n(rows,"RETRY_DELAYED");
        var authBlockedCount=n(rows,"AUTH_BLOCKED");
        var conflictCount=Math.Max(localOpen,n(rows,"CONFLICT"));
        var corruptedCount=n(rows,"REJECTED")+n(rows,"DEAD_LETTER");
        var acceptedCount=n(rows,"ACCEPTED");
        var oldestPending=pending.Length==0?null:pending.Min();
        return new(pendingCount,retryCount,authBlockedCount,conflictCount,corruptedCount,acceptedCount,oldestPending,n(rows,"ABANDONED"),readiness.Incomplete+anomalies);
    }
    /// <summary>
    /// Reports true when readiness is not consistent, when any sale of the session is in a state
    /// that blocks closing, or when an open conflict is linked to one of its sales. An empty
    /// session id throws.
    /// </summary>
    public async Task<bool>HasUnresolvedCashSalesAsync(Guid cashSessionId,CancellationToken ct=default)
    {
        if(cashSessionId==Guid.Empty)throw new ArgumentException("CASH_SESSION_ID_REQUIRED");
        var readiness=await ReadRemediationReadinessAsync(ct);
        if(!readiness.Consistent)return true;
        await using var c=await Open(ct);
        var rows=await Rows(c,null,"SELECT sync_state FROM local_sales WHERE cash_session_id=$session",ct,("$session",cashSessionId));
        if(rows.Any(x=>LocalSaleLifecycle.BlocksCashSessionClose((string)x[0]!,readiness.Consistent)))return true;
        var openConflicts=Convert.ToInt64(await Scalar(c,null,"SELECT count(*) FROM sync_conflicts f JOIN local_sales s ON s.operation_id=f.operation_id WHERE s.cash_session_id=$session AND f.state='OPEN'",ct,("$session",cashSessionId)));
        return openConflicts>0;
    }
    /// <summary>
    /// The caller owns and disposes the returned connection. WAL mode with FULL sync keeps
    /// committed data durable, and busy_timeout makes a locked file wait up to 5000 ms before
    /// failing.
    /// </summary>
    private async Task<SqliteConnection> Open(CancellationToken ct){var c=new SqliteConnection(connectionString);await c.OpenAsync(ct);await Exec(c,null,"PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;",ct);return c;}
    private void EnsureStorageAvailable()
    {
        // With the defaults, fewer than 67,108,864 free bytes throws an IOException before any
        // write.
        if(availableBytes(databasePath)<minimumFreeBytes)throw new IOException("OFFLINE_STORAGE_PRESSURE");
    }
    /// <summary>
    /// Every row not ACCEPTED or ABANDONED counts, including CONFLICT, REJECTED and DEAD_LETTER.
    /// With the default limit, the ten-thousandth such row makes the next queued operation throw.
    /// </summary>
    private async Task EnsureQueueCapacity(SqliteConnection c,CancellationToken ct,DbTransaction? tx=null)
    {
        var queued=Convert.ToInt64(await Scalar(c,tx,"SELECT count(*) FROM outbox WHERE state NOT IN ('ACCEPTED','ABANDONED')",ct));
        if(queued>=maximumQueuedOperations)throw new InvalidOperationException("OFFLINE_QUEUE_CAPACITY_REACHED");
    }
    /// <summary>
    /// Creates the counter at 0 if missing, raises it by one and reads it back, so the first call
    /// returns 1. It runs in the caller's transaction, so a rollback restores the previous value.
    /// </summary>
    private static async Task<long> Next(SqliteConnection c, DbTransaction? tx, Guid terminal, string kind, CancellationToken ct)
    {await Cmd(c,tx,"INSERT INTO terminal_sequences VALUES($terminal,$kind,0) ON CONFLICT DO NOTHING",ct,("$terminal",terminal),("$kind",kind));await Cmd(c,tx,"UPDATE terminal_sequences SET last_value=last_value+1 WHERE terminal_id=$terminal AND sequence_kind=$kind",ct,("$terminal",terminal),("$kind",kind));return Convert.ToInt64(await Scalar(c,tx,"SELECT last_value FROM terminal_sequences WHERE terminal_id=$terminal AND sequence_kind=$kind",ct,("$terminal",terminal),("$kind",kind)));}
    /// <summary>
    /// Raises the counter to the observed value and never lowers it. An absent counter starts at
    /// the observed value.
    /// </summary>
    private static async Task Advance(SqliteConnection c,DbTransaction? tx,Guid terminal,string kind,long observed,CancellationToken ct)=>await Cmd(c,tx,
        "INSERT INTO terminal_sequences VALUES($terminal,$kind,$observed) ON CONFLICT(terminal_id,sequence_kind) DO UPDATE SET last_value=max(last_value,excluded.last_value)",ct,("$terminal",terminal),("$kind",kind),("$observed",observed));
    /// <summary>
    /// Accepts numbers in either of two forms: a prefix of the first eight hex digits of the
    /// terminal id in upper case, or the device prefix CommitCashSaleAsync writes. Sale and receipt
    /// must both use the same form, and their trailing sequences must parse and be equal.
    /// </summary>
    private static long ObservedSequence(OfflineCashSaleContract sale,Guid terminal)
    {
        var guidPrefix="S-"+terminal.ToString("N")[..8].ToUpperInvariant()+"-";
        var receiptPrefix="R-"+terminal.ToString("N")[..8].ToUpperInvariant()+"-";
        var storePrefix=OfflineDocumentNumbers.DevicePrefix(sale.DeviceId);
        var guidTerminal=sale.SaleNumber.StartsWith(guidPrefix,StringComparison.Ordinal)&&sale.ReceiptNumber.StartsWith(receiptPrefix,StringComparison.Ordinal);
        var deviceTerminal=sale.SaleNumber.StartsWith("S-"+storePrefix+"-",StringComparison.Ordinal)
            &&sale.ReceiptNumber.StartsWith("R-"+storePrefix+"-",StringComparison.Ordinal);
        if((!guidTerminal&&!deviceTerminal)||!TrySequence(sale.SaleNumber,out var saleSequence)||!TrySequence(sale.ReceiptNumber,out var receiptSequence))
            throw new InvalidOperationException("REMOTE_SALE_NUMBER_SCOPE_INVALID");
        if(saleSequence!=receiptSequence)throw new InvalidOperationException("REMOTE_SALE_NUMBER_SEQUENCE_MISMATCH");
        return saleSequence;
    }
    /// <summary>
    /// Parses the digits after the last hyphen with no sign or spaces and requires a value above 0:
    /// "S-ABC-0000000042" gives 42, while "S-ABC-" and "S-ABC-0000000000" give false.
    /// </summary>
    private static bool TrySequence(string value,out long sequence){sequence=0;var i=value.LastIndexOf('-');return i>=0&&i+1<value.Length&&long.TryParse(value[(i+1)..],NumberStyles.None,CultureInfo.InvariantCulture,out sequence)&&sequence>0;}
    private static void Validate(OfflineCashSaleContract sale)
    {
        OfflineSalePreconditions.ValidatePackage(sale);
    }
    /// <summary>
    /// Column order must match the ClaimAsync select. Kind and state text must name members of
    /// their enums, or Enum.Parse throws.
    /// </summary>
    private static OfflineQueueItem Map(object?[] r) => new(Guid.Parse((string)r[0]!),Guid.Parse((string)r[1]!),Enum.Parse<OfflineOperationKind>((string)r[2]!),Enum.Parse<OfflineQueueState>((string)r[3]!),Convert.ToInt32(r[4]),DateTimeOffset.Parse((string)r[5]!),r[6] is DBNull?null:DateTimeOffset.Parse((string)r[6]!),r[7] is DBNull?null:(string?)r[7],r[8] is DBNull?null:(string?)r[8]);
    /// <summary>
    /// Throws when the operation has no movement for the product. The acknowledgement row is keyed
    /// by operation alone, so only the first acknowledgement of an operation adds its movement back
    /// to the pending delta; later calls, even for another product, change nothing.
    /// </summary>
    private static async Task AcknowledgeInventoryAsync(SqliteConnection connection,DbTransaction transaction,Guid operation,Guid product,CancellationToken ct)
    {
        var movement=await Scalar(connection,transaction,"SELECT quantity FROM local_inventory_movements WHERE operation_id=$op AND product_id=$product",ct,("$op",operation),("$product",product));
        if(movement is null)throw new InvalidOperationException("OFFLINE_INVENTORY_ACKNOWLEDGEMENT_INVALID");
        if(await Cmd(connection,transaction,"INSERT OR IGNORE INTO inventory_acknowledgements VALUES($op)",ct,("$op",operation))>0)
            await Cmd(connection,transaction,"UPDATE products SET local_pending_delta=CAST(local_pending_delta AS NUMERIC)+$quantity WHERE product_id=$product",ct,("$quantity",movement),("$product",product));
    }
    /// <summary>
    /// Invariant culture always gives '.' as the decimal separator, so 1234.5 is stored as "1234.5"
    /// whatever the machine culture.
    /// </summary>
    private static string D(decimal x) => x.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts to UTC before the round-trip format, so every stored timestamp has the same offset
    /// and text comparisons order them by time.
    /// </summary>
    private static string Utc(DateTimeOffset x) => x.ToUniversalTime().ToString("O");
    /// <summary>
    /// Lowercase hex of a SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string x)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(x)));
    private static string RequestFingerprint(OfflineCashSaleContract input)
    {
        // Clears ids, numbers and times that differ between attempts at the same cart, so two
        // submissions of the same content hash alike.
        var normalized=input with
        {
            SaleId=Guid.Empty,
            PaymentId=Guid.Empty,
            ReceiptId=Guid.Empty,
            SaleNumber="",
            ReceiptNumber="",
            OccurredAtUtc=DateTimeOffset.UnixEpoch,
            // @group operation-key-independent canonical hash
            CartId=Guid.Empty,
            ReceiptSnapshot=input.ReceiptSnapshot is null?null:input.ReceiptSnapshot with
            {
                LocalOccurrence=DateTime.UnixEpoch
            },
            // @endgroup operation-key-independent canonical hash
            Lines=input.Lines.Select(x=>x with{LineId=Guid.Empty,CartLineId=Guid.Empty,CartPricingPortionId=Guid.Empty,SalePricingPortionId=Guid.Empty}).ToArray()
        };
        return Hash(normalized.CanonicalJson());
    }
    private static async Task Exec(SqliteConnection c, DbTransaction? tx, string sql, CancellationToken ct)=>await Cmd(c,tx,sql,ct);
    /// <summary>
    /// Guids are bound as Guid.ToString() text, booleans as 1 or 0, and null as DBNull. The
    /// affected row count is returned, which AcknowledgeInventoryAsync uses to tell a new
    /// acknowledgement from an ignored one.
    /// </summary>
    private static async Task<int> Cmd(SqliteConnection c, DbTransaction? tx, string sql, CancellationToken ct, params (string,object?)[] p){await using var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction?)tx;cmd.CommandText=sql;foreach(var (k,v) in p)cmd.Parameters.AddWithValue(k,v is Guid g?g.ToString():v is bool b?(b?1:0):v??DBNull.Value);return await cmd.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Returns null when no row comes back and DBNull when the first column is null, which callers
    /// test separately.
    /// </summary>
    private static async Task<object?> Scalar(SqliteConnection c, DbTransaction? tx, string sql, CancellationToken ct, params (string,object?)[] p){await using var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction?)tx;cmd.CommandText=sql;foreach(var (k,v) in p)cmd.Parameters.AddWithValue(k,v is Guid g?g.ToString():v??DBNull.Value);return await cmd.ExecuteScalarAsync(ct);}
    /// <summary>
    /// Reads every matching row and returns the first, or null when there is none.
    /// </summary>
    private static async Task<object?[]?> Row(SqliteConnection c,DbTransaction? tx,string sql,CancellationToken ct,params(string,object?)[] p)=>(await Rows(c,tx,sql,ct,p)).FirstOrDefault();
    /// <summary>
    /// Each row becomes an object array in column order, with DBNull for null columns.
    /// </summary>
    private static async Task<List<object?[]>> Rows(SqliteConnection c, DbTransaction? tx, string sql, CancellationToken ct, params (string,object?)[] p){await using var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction?)tx;cmd.CommandText=sql;foreach(var (k,v) in p)cmd.Parameters.AddWithValue(k,v is Guid g?g.ToString():v??DBNull.Value);await using var reader=await cmd.ExecuteReaderAsync(ct);var rows=new List<object?[]>();while(await reader.ReadAsync(ct)){var row=new object?[reader.FieldCount];reader.GetValues(row!);rows.Add(row);}return rows;}
    /// <summary>
    /// False for null or unparseable values. Parsing makes the comparison independent of the stored
    /// text's letter case.
    /// </summary>
    internal static bool Same(object? value,Guid expected)=>Guid.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),out var actual)&&actual==expected;
}
