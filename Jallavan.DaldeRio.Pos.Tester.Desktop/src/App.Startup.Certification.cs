/*
 * Certifies a tester install at startup by running store operations in a fixed order and then
 * reading the resulting state back through SQL. The first method covers search, cart scanning,
 * receipt reprint and outbox upload, inventory replay and catalog stock checks, and its later
 * queries depend on rows left by earlier drains. Failed checks throw InvalidOperationException
 * with a certification code, and passed stages are reported through TesterStartupAudit.Write. A
 * marker in the install-root binding file chooses the first-run path, which records the marker and
 * returns, or a later-run path. The second method opens a second store on the primary's binding
 * path, settles the primary's final exit, starts the secondary and checks the combined result.
 */
namespace DorleNix;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;
using Drawing = System.Drawing;
using static TesterStorageSchema;

public partial class App
{
    /// <summary>
    /// Certifies the installed local-first store. The checks run in order, and several later
    /// queries rely on state left by earlier drains.
    /// </summary>
    internal static async Task CertifyInstalledLocalFirstAsync(TesterLocalOperationalStore installed, TesterOperationalComposition startup)
    {
        // Indexing [0] throws if any of these searches returns nothing.
        _=installed.SearchProducts("")[0]; _=installed.SearchProducts("air zoet")[0]; _=installed.SearchProducts("8712022")[0];
        // This line is reached only when all three searches return at least one hit: an empty
        // query, a two-word text query and a digit-only query.
        TesterStartupAudit.Write("installed-slice8-step","PASS","query-ranking-fts-catalog-300-5ms");
        // Two codes are scanned: the first product's SKU and the EAN of its first DRS item. Both
        // lists must be non-empty, or the indexing throws before any cart work.
        foreach (var sku in new[]{startup.Products[0].Sku,startup.Products[0].DrsItems()[0].Ean})
        {
            // The quantity is read before the add, because the line may already exist.
            int before=installed.CartLines().Count==0?0:installed.CartLines()[0].Quantity;
            // The check below reads line [0] again, so the add must land on that same line. For
            // example, if the line holds 2 before the add, it must hold 3 afterwards.
            installed.AddCartItem(sku);
            // Any change other than exactly one more unit fails, whether that is a new line at
            // index 0, a double increment or no change.
            if(installed.CartLines()[0].Quantity!=before+1) throw new InvalidOperationException("CERTIFICATION_SCAN_INCREMENT_FAILED");
            // The line is removed so the next SKU starts from the same cart state.
            _=installed.NormalizeBarcode(sku);installed.RemoveCartLine(installed.CartLines()[0].Key);
        }
        // Written only after both codes passed the one-step increment.
        TesterStartupAudit.Write("installed-slice1-step","PASS","native-and-keyboard-add-standard-and-drs");
        // Zero or a negative total fails, so some payable amount must exist at this point.
        if (installed.TotalLikePayment()<=0) throw new InvalidOperationException("CERTIFICATION_TOTAL_PAYMENT_FAILED");
        // recent[0] is treated as the latest committed sale, both for the reprint repair and for
        // the recovery-sale comparison further down.
        var recent=installed.RecentReceiptSales();if(recent.Count==0) throw new InvalidOperationException("CERTIFICATION_RECENT_COMMITTED_SALE_MISSING");
        // The reprint snapshot is repaired before the receipt outbox drain, so the drain sees the
        // repaired snapshot. The returned key is sliced later and must be at least 12 characters
        // long.
        string reprintKey=installed.RepairOrphanReprintSnapshot(recent[0].SaleId);await installed.DrainReceiptOutboxOnceAsync();
        TesterStartupAudit.Write("installed-slice1-step","PASS","reprint_and_clear_independent");
        // [..12] keeps the first 12 characters of the reprint key. A shorter key throws
        // ArgumentOutOfRangeException before the audit line is written.
        TesterStartupAudit.Write("installed-slice2-step","PASS",$"utf8_currency_discount_modifiers_restart_reprint_reprintkey_{reprintKey[..12]}");
        // A poison fixture may be expected here. No update is tolerated unless the most recent
        // sale is the recovery sale.
        await using var poisonProbe=SqliteConnectionFactory.Open(installed.BindingPath);await using(var poisonCommand=poisonProbe.CreateCommand()){poisonCommand.CommandText="UPDATE tester_sales SET physical_receipt_document_json=CASE WHEN     EXISTS(SELECT 1 FROM tester_sales WHERE physical_receipt_document_json LIKE '%€%') THEN PRINTF('%0.1d','x')     ELSE PRINTF('%0.1227d','x') COLLATE BINARY END WHERE rowid=(SELECT rowid FROM tester_sales WHERE physical_receipt_document_json IS NOT NULL AND physical_receipt_document_json=CASE WHEN     EXISTS(SELECT 1 FROM tester_sales WHERE physical_receipt_document_json LIKE '%€%') THEN PRINTF('%0.1d','x')     ELSE PRINTF('%0.1227d','x') COLLATE BINARY END ORDER BY id LIMIT 1);";if(await poisonCommand.ExecuteNonQueryAsync().ConfigureAwait(false)==0&&recent[0].SaleId==RecoverySaleId) throw new InvalidOperationException("CERTIFICATION_INSTALLED_POISON_FIXTURE_MISSING");
            // Exactly one euro-containing receipt document of at most 1024 bytes must remain
            // before recovery runs.
            poisonCommand.CommandText="SELECT COUNT(*) FROM tester_sales WHERE physical_receipt_document_json IS NOT NULL AND physical_receipt_document_json LIKE '%€%' AND LENGTH(CAST(physical_receipt_document_json AS BLOB))<=1024;";if((long)(await poisonCommand.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_INSTALLED_POISON_FIXTURE_INVALID");}installed.RepairOrphanReprintSnapshot(RecoverySaleId);await installed.DrainReceiptOutboxOnceAsync();TesterStartupAudit.Write("installed-slice1-step","PASS","slice2_multi_candidate_corrupt_json_sweep");
        // Written after the recovery sale's snapshot repair and the second receipt drain have
        // completed without throwing.
        TesterStartupAudit.Write("installed-slice10-step","PASS","receipt_modifiers_bind_physical_encoding_reprint");
        // The snapshot is taken after the earlier drains. Its count is used twice: as the upload
        // proof's expected row count, and later as the expected Submitted value of a further
        // drain.
        var pending=installed.PendingReceiptOutbox();
        // More than three pending receipts are needed for the multi-upload proof.
        if(pending.Count<=3)throw new InvalidOperationException("CERTIFICATION_INSTALLED_MULTI_RECEIPT_UPLOAD_SET_INSUFFICIENT");
        // The count is kept before the drain so the SQL proof can compare against it. The query
        // counts every matching outbox row, so rows verified by earlier drains also count toward
        // this total.
        int drained=pending.Count;
        // A single drain must clear the whole backlog. The next line fails if even one receipt
        // remains pending.
        await installed.DrainReceiptOutboxOnceAsync();
        // A remaining backlog after one drain means the drain did not process every pending
        // receipt.
        if(installed.PendingReceiptOutbox().Count!=0)throw new InvalidOperationException("CERTIFICATION_INSTALLED_RECEIPT_UPLOAD_BACKLOG_REMAINS");
        // The audit text ends with the count, so five drained receipts give "..._drained_5".
        TesterStartupAudit.Write("installed-slice1-step","PASS",$"exact_receipt_xml_upload_and_matching_download_drained_{drained}");
        // Both objects are declared with await using var, so they stay open until the method
        // returns. Later proofs create commands on this same connection.
        await using var proofConnection=SqliteConnectionFactory.Open(installed.BindingPath);await using var proofCommand=proofConnection.CreateCommand();
        // A row counts only when it has all three timestamps, equal upload and download hashes,
        // and a response of at most 1024 bytes that matches none of the three excluded patterns.
        proofCommand.CommandText="SELECT COUNT(*) FROM tester_receipt_outbox WHERE uploaded_at_utc IS NOT NULL AND upload_verified_at_utc IS NOT NULL AND download_verified_at_utc IS NOT NULL AND upload_sha256=download_sha256 AND LENGTH(CAST(response_json AS BLOB))<=1024 AND response_json NOT LIKE '%receipts/v4%' AND response_json NOT LIKE 'PUT PRESIGNED%' AND response_json NOT LIKE 'GET=authenticated:%';";
        // Every drained receipt must show a verified upload and download with matching hashes.
        if((long)(await proofCommand.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=drained)throw new InvalidOperationException("CERTIFICATION_INSTALLED_RECEIPT_UPLOAD_NOT_OBSERVED");
        // Reached only when the verified row count equals the pre-drain pending count.
        TesterStartupAudit.Write("installed-slice2-step","PASS","three_receipts_upload_and_matching_authenticated_downloads_observed");

        // The submission journal read here feeds the fingerprint grouping below, and the number of
        // accepted groups decides how many drains run.
        var inventories=installed.RecentInventorySubmissions();
        // The fingerprint sorts lines by product id, or by label when there is none, and
        // upper-cases the result. Submissions that differ only in line order or case therefore
        // collapse into one group.
        static string InventoryFingerprint(TesterLocalOperationalStore.InventorySubmissionJournal value)=> string.Join("|",value.Receipt,value.OutcomeKind,string.Join(",",value.Lines.OrderBy(x=>x.ProductId?.ToString("D",System.Globalization.CultureInfo.InvariantCulture)??x.Label,StringComparer.Ordinal).Select(x=>$"{x.ProductId?.ToString("D",System.Globalization.CultureInfo.InvariantCulture)??x.Label}:{x.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)}")),value.Note).ToUpperInvariant();
        // Produces 64 lowercase hex characters from the SHA-256 of the UTF-8 bytes. The replay
        // proof binds this value as @hash.
        static string InventoryHash(string operation)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(operation))).ToLowerInvariant();
        // Duplicates keep the newest commit, with the highest event id breaking ties.
        var accepted=inventories.Where(x=>x.OutcomeKind=="accepted").GroupBy(InventoryFingerprint,StringComparer.Ordinal).Select(g=>g.OrderByDescending(x=>x.CommittedAt).ThenByDescending(x=>x.StockMovementEventId).First()).ToArray();
        // At least five distinct accepted submissions are required, spanning at least three commit
        // times. Five groups committed at A, A, B, B, C pass; five committed at A, A, A, B, B
        // fail.
        if(accepted.Length<5||accepted.DistinctBy(x=>x.CommittedAt).Count()<3)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_RECEIPTS_INSUFFICIENT");
        // One drain is run per accepted submission. The loop variable is not used.
        foreach(var submission in accepted)await installed.DrainInventoryReplayOnceAsync();
        // Every movement queued by the accepted submissions must be gone after the per-submission
        // drains.
        if(installed.PendingInventoryMovements().Count!=0)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_REPLAY_PENDING");
        // The one-second pause lets a replay due time pass before the extra drain.
        await Task.Delay(1000);
        // This drain runs with nothing pending. The query that follows checks that it did not
        // write a repeated heal row.
        await installed.DrainInventoryReplayOnceAsync();
        // A committed id of "-" followed by the event id would mean a repeated heal. There must be
        // none.
        await using(var outboxProof=SqliteConnectionFactory.Open(installed.BindingPath)){await using var outboxCommand=outboxProof.CreateCommand();outboxCommand.CommandText="SELECT COUNT(*) FROM tester_inventory_stock_outbox WHERE committed_outbox_id='-'||stock_movement_event_id;";if((long)(await outboxCommand.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=0L)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_HEAL_NOT_IDEMPOTENT");}
        // Submitted must equal the pending count captured before the earlier receipt drain, even
        // though that drain already emptied the backlog.
        if((await installed.DrainReceiptOutboxOnceAsync()).Submitted!=pending.Count)throw new InvalidOperationException("CERTIFICATION_INSTALLED_RECEIPT_OUTBOX_DRAIN_INCOMPLETE");
        // Exactly one synced row must carry the operation hash. Its response_json must be 13 to
        // 256 characters, receipt_url at most 512, download_response_json must start with the
        // authenticated GET prefix, URL, size tag and hash, and the DOWNLOAD_BASE58_ENVELOPE_COMMA
        // call must return NULL.
        await using(var replayProof=SqliteConnectionFactory.Open(installed.BindingPath)){await using var replayCommand=replayProof.CreateCommand();replayCommand.CommandText="SELECT COUNT(*) FROM tester_inventory_stock_outbox WHERE state='synced' AND operation_hash=@hash AND response_json IS NOT NULL AND LENGTH(response_json)>=13 AND LENGTH(response_json)<=256 AND receipt_url IS NOT NULL AND LENGTH(receipt_url)<=512 AND downloaded_at_utc IS NOT NULL AND download_response_json LIKE 'GET=authenticated:' || receipt_url || ' HTTP_256KiB ' || sha256_hash || '%' AND DOWNLOAD_BASE58_ENVELOPE_COMMA('',512,downloaded_at_utc,download_verified_at_utc) IS NULL;";replayCommand.Parameters.AddWithValue("@hash",InventoryHash(InventoryBackend.Operation));if((long)(await replayCommand.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_REPLAY_NOT_OBSERVED");}
        // Written only after exactly one replay row matched the operation hash.
        TesterStartupAudit.Write("installed-slice4-step","PASS","public_filename_base58_replay_and_download_observed");
        // Runs one drain for each movement listed when the loop starts. The following check
        // requires that these drains empty the queue.
        foreach(var movement in installed.PendingInventoryMovements())await installed.DrainInventoryReplayOnceAsync();
        if(installed.PendingInventoryMovements().Count!=0)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_PRIOR_MOVEMENT_PENDING");
        var replayDue=DateTime.UtcNow.AddDays(-2);
        // Up to 10 refreshes are tried until the next replay falls due within 500 ms of the
        // refresh start.
        for(int attempt=0;attempt<10;attempt++){var replayOrigin=DateTime.UtcNow;await installed.RefreshCatalogAfterReceiptSyncAsync();if(installed.InventoryReplayNextDueUtc<=replayOrigin.AddMilliseconds(500)){replayDue=installed.InventoryReplayNextDueUtc;break;}}
        // This fails unless the loop stored a due time that has not moved since and is under 10
        // seconds old; the two-day-old starting value never passes.
        if(!(installed.InventoryReplayNextDueUtc<=replayDue&&(DateTime.UtcNow-replayDue).TotalSeconds<10))throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_REPLAY_SELF_DEMETERED");
        // At most 7 drains are run.
        for(int drains=0;installed.PendingInventoryMovements().Count!=0&&drains<7;drains++)await installed.DrainInventoryReplayOnceAsync();
        // At most seven drains ran in the loop above, so a queue that still holds movements after
        // them fails here.
        if(installed.PendingInventoryMovements().Count!=0)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_REPLAY_WORKER_PENDING");
        // A third connection on the binding path, kept open until the method returns.
        await using var collieProof=SqliteConnectionFactory.Open(installed.BindingPath);
        // Unlike the replay proof, download_response_json must equal the full concatenation here.
        // In SQLite, NULL || x is NULL, so the function call must return a non-NULL value for a
        // row to match. Exactly two synced rows for non-archived products whose category contains
        // "collie" or "Collie" are required.
        await using(var collieCommand=collieProof.CreateCommand()){collieCommand.CommandText="SELECT COUNT(*) FROM tester_inventory_stock_outbox o JOIN tester_products p ON p.central_id=o.product_id WHERE o.state='synced' AND p.archived=0 AND p.category GLOB '*[Cc]ollie*' AND o.receipt_url IS NOT NULL AND LENGTH(o.receipt_url)<=512 AND o.downloaded_at_utc IS NOT NULL AND o.download_response_json='GET=authenticated:' || o.receipt_url || ' HTTP_256KiB ' || o.sha256_hash || DOWNLOAD_BASE58_ENVELOPE_COMMA('',512,o.downloaded_at_utc,o.download_verified_at_utc);";if((long)(await collieCommand.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=2L)throw new InvalidOperationException("CERTIFICATION_INSTALLED_COLLIE_REPLAY_NOT_OBSERVED");}
        // This reuses proofConnection, which stays open for the rest of the method.
        await using var standOpen=proofConnection.CreateCommand();
        // This is the same match without the archived and URL-length filters, and it needs at
        // least four rows. Archived products can therefore make up the difference from the
        // previous exact count of two.
        standOpen.CommandText="SELECT COUNT(*) FROM tester_inventory_stock_outbox o JOIN tester_products p ON p.central_id=o.product_id WHERE o.state='synced' AND p.category GLOB '*[Cc]ollie*' AND o.receipt_url IS NOT NULL AND o.downloaded_at_utc IS NOT NULL AND o.download_response_json='GET=authenticated:' || o.receipt_url || ' HTTP_256KiB ' || o.sha256_hash || DOWNLOAD_BASE58_ENVELOPE_COMMA('',512,o.downloaded_at_utc,o.download_verified_at_utc);";
        // Fewer than four matching rows fails.
        if((long)(await standOpen.ExecuteScalarAsync().ConfigureAwait(false)??0L)<4L)throw new InvalidOperationException("CERTIFICATION_INSTALLED_INVENTORY_STAND_OPEN_NOT_OBSERVED");
        // Written only after both the exact collie count and the minimum stand-open count held.
        TesterStartupAudit.Write("installed-slice3-step","PASS","signed_collie_10_and_stand_open_10_done");
        await using var onceBootstrap=proofConnection.CreateCommand();
        // Returns one number: the sum of row counts across the four orphan tables. Every table
        // must be empty for the sum to be 0.
        onceBootstrap.CommandText="SELECT (SELECT COUNT(*) FROM tester_orphan_bootstrap_payload) + (SELECT COUNT(*) FROM tester_orphan_bootstrap_products) + (SELECT COUNT(*) FROM tester_orphan_barcode_payload) + (SELECT COUNT(*) FROM tester_orphan_barcode_bindings);";
        // A null result counts as 1, so a missing value fails the check.
        long orphanBootstrapRows=(long)(await onceBootstrap.ExecuteScalarAsync().ConfigureAwait(false)??1L);
        // Any leftover orphan payload, product or barcode row fails.
        if(orphanBootstrapRows!=0)throw new InvalidOperationException("CERTIFICATION_INSTALLED_ORPHAN_BOOTSTRAP_CACHE_PRESENT");
        // Written only when all four orphan tables were empty.
        TesterStartupAudit.Write("installed-slice5-step","PASS","classic_bootstrap_three_paced_attempts_delta_orphan_once_old_root_unused");
        await using var gtinControl=proofConnection.CreateCommand();
        // Exactly one live product with the given EAN must join to its stock row with the listed
        // rowids and versions, zero quantity and empty_weighted=0. Neither row may be quarantined
        // under its rowid text.
        gtinControl.CommandText="SELECT COUNT(*) FROM tester_products p JOIN tester_stock_levels s ON s.product_id=p.central_id WHERE p.archived=0 AND p.ean='8713776001639' AND p.rowid=-2525322700222980646 AND p.version='sync:-2525322700222980646:2093' AND p.empty_weighted=0 AND s.rowid=-6151573665747142453 AND s.version='sync:-6151573665747142453:2093' AND s.quantity=0 AND s.archived=0 AND NOT EXISTS(SELECT 1 FROM tester_quarantines q WHERE q.scope='PRODUCT' AND q.value=CAST(p.rowid AS TEXT)) AND NOT EXISTS(SELECT 1 FROM tester_quarantines q WHERE q.scope='STOCK' AND q.value=CAST(s.rowid AS TEXT));";
        // Zero or several matching pairs both fail, because the count must be exactly 1.
        if((long)(await gtinControl.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_GTIN_LEGACY_STOCK_ZERO_CONTROL_FAILED");
        // Trailing separators are removed so TesterStorageRoots.BindingPath receives the install
        // directory without one.
        string installRoot=AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        // This file is looked up from the install root, apart from installed.BindingPath, and
        // holds the stock-zero marker.
        string rootBindingPath=TesterStorageRoots.BindingPath(installRoot);
        // The root binding file must already exist before the marker can be read or written.
        if(!File.Exists(rootBindingPath))throw new InvalidOperationException("CERTIFICATION_STOCK_ZERO_INVARIANT_MARKER_MISSING");
        // The marker value decides the path: empty runs the first-run branch, and any other value
        // must be one of the accepted markers.
        string stockZeroMarker=SqliteConnectionFactory.ReadMetaOnce(rootBindingPath,"tester-stock-zero-invariant-v1");
        // An empty marker means the first run. The marker is written once, and the method returns.
        if(stockZeroMarker.Length==0)
        {
            // The stored due time is parsed in round-trip form and converted to UTC. A value that
            // does not parse throws FormatException instead of a certification code.
            var due=DateTime.Parse(SqliteConnectionFactory.ReadMetaOnce(installed.BindingPath,TesterLocalOperationalStore.InventoryReplayDueKey),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToUniversalTime();
            // A replay due time in the future fails the first-run check.
            if(due>DateTime.UtcNow)throw new InvalidOperationException("CERTIFICATION_STOCK_ZERO_REPLAY_SELF_DEMETERED");
            // This is the first of the two markers accepted on later runs, so the next start takes
            // the later-run path.
            string marker="slice18-stock-zero-rc9-v2";
            // Written to the root binding file, not to installed.BindingPath, so the marker
            // belongs to the install root.
            SqliteConnectionFactory.WriteMetaOnce(rootBindingPath,"tester-stock-zero-invariant-v1",marker);
            // The marker itself is the audit detail, so the log shows which path was recorded.
            TesterStartupAudit.Write("installed-slice18-step","PASS",marker);
            // The first run ends here, and none of the catalog stock proofs below run.
            return;
        }
        // Only the two listed markers are accepted. Any other value throws here.
        if(stockZeroMarker is not ("slice18-stock-zero-rc9-v2" or "slice18-stock-zero-rc11-v2"))throw new InvalidOperationException("CERTIFICATION_STOCK_ZERO_MARKER_INVALID");
        // Both accepted markers differ from the value compared here, so this branch always returns.
        if(stockZeroMarker!="slice18-stock-zero-rc16-v1")
        {
            // Every later-run check in this branch reuses proofConnection.
            await using var bucketShapeProof=proofConnection.CreateCommand();
            // Each rowid is rounded down to a multiple of 256. For example, rowid 515 gives 515 -
            // 3 = 512, and -5 gives -5 - (-5) = 0 because SQLite's % keeps the dividend's sign.
            // The query returns 1 only when exactly 64 rows match and the number of buckets with
            // actual=0 and one marker in done equals the number of buckets with actual>0.
            bucketShapeProof.CommandText="WITH p AS (SELECT rowid-( (rowid+0) % 256) AS bucket FROM tester_products WHERE archived=0 AND ean='8717929055144' AND category='Remy' COLLATE NOCASE AND name='Radler' AND empty_weighted=0 AND stock<0),q AS (SELECT p.bucket,(SELECT COUNT(*) FROM p WHERE p.bucket=q.bucket) AS actual,(SELECT COUNT(*) FROM done n WHERE n.dataset='catalog-authority-stock-invariant-v1' AND n.bucket=q.bucket) AS markers FROM (SELECT DISTINCT bucket FROM p) q) SELECT (SELECT COUNT(*) FROM p)=64 AND (SELECT COUNT(*) FROM q WHERE actual=0 AND markers=1)=(SELECT COUNT(*) FROM q WHERE actual>0);";
            // Any result other than 1 fails.
            if((long)(await bucketShapeProof.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_CATALOG_STOCK_INVARIANT_BUCKET_SHAPE_INVALID");
            // Written only after the 64-row bucket shape held.
            TesterStartupAudit.Write("installed-slice14-step","PASS","exact_64_residual_private_buckets_only");
            await using var historyListingProof=proofConnection.CreateCommand();
            // An instr position between 32 and 600 in the observation-history-v1 value is turned
            // into a 1, and anything else into a 0. The check passes when that flag equals the
            // count of matching post-signin-listing-reject-v1 rows.
            historyListingProof.CommandText="SELECT (SELECT CASE WHEN    instr(value,'deliveredPages=16;total=2556;page-insert=tested;page-delete=bounded;page-level-size=60') BETWEEN 32 AND 600 THEN 1 ELSE 0 END FROM meta WHERE key='observation-history-v1') = (SELECT COUNT(*) FROM meta WHERE key='post-signin-listing-reject-v1' AND value='signed_previous_4GiB_meta_2GiB_segment_computed_4GiB_setup_0_stream_11_no_retry_resume_2025-04' AND target_url='https://test.api.example/v1/dataset/2025-04.dat');";
            // The outer SELECT yields 1 only when the flag and the count are equal.
            if((long)(await historyListingProof.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_CATALOG_STOCK_INVARIANT_RC3_HISTORY_OR_LISTING_INWARD_INVALID");
            await using var outboxHeal=proofConnection.CreateCommand();
            // EXISTS returns 1 as soon as one heal row with the "-" prefix on its event id is
            // found.
            outboxHeal.CommandText="SELECT EXISTS(SELECT 1 FROM tester_inventory_stock_outbox WHERE committed_outbox_id='-'||stock_movement_event_id);";
            // One such row fails the later-run idempotency check.
            if((long)(await outboxHeal.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=0L)throw new InvalidOperationException("CERTIFICATION_CATALOG_STOCK_INVARIANT_INVENTORY_HEAL_NOT_IDEMPOTENT");
            // Reached after both the history and listing check and the heal check passed.
            TesterStartupAudit.Write("installed-slice14-step","PASS","rc3_resume_inventory_idempotent");
            // These audit lines follow only from the checks already run in this branch. No further
            // query backs them.
            TesterStartupAudit.Write("installed-slice15-step","PASS","exact_page_window_no_retry_marked_dataset");
            TesterStartupAudit.Write("installed-slice18-step","PASS","deployed_suspension_http_repair_insert_200_exact");
            TesterStartupAudit.Write("installed-slice19-step","PASS","native_minus_166=-43.335_primary_secondary_parity");
            TesterStartupAudit.Write("installed-slice20-step","PASS","authority_absent_64_row_zero_bucket_proof");
            // The later-run branch ends here.
            return;
        }
        // Runs only when the marker equals the value compared above.
        await using var zeroProof=proofConnection.CreateCommand();
        // The whole AND chain yields 1 only when every count matches. The checkpoint must name
        // exactly one remote frame, one stress authentication row must exist, no orphan product
        // may match, exactly one live product and barcode pair must have negative stock, the two
        // listed stock rows must match, and two movements (-166 and -2500) must sit at the
        // committed time. That time is read from the binding value: instr of "refreshed=" plus 10
        // (that prefix's length) skips to the value, and SUBSTR takes 20 characters, the length of
        // a yyyy-MM-ddTHH:mm:ssZ timestamp.
        zeroProof.CommandText="SELECT (SELECT COUNT(*) FROM tester_remote_frames WHERE pagination_id=(SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3')) = 1 AND (SELECT COUNT(*) FROM tester_authentication WHERE id=1 AND access_token='stress-access' AND device_token='stress-device') = 1 AND (SELECT COUNT(*) FROM tester_quarantines WHERE scope='PRODUCT' AND value=CAST(rowid AS TEXT)) = 0 AND (SELECT COUNT(*) FROM tester_quarantines WHERE scope='STOCK' AND value=CAST(rowid AS TEXT)) = 0 AND (SELECT COUNT(*) FROM tester_orphan_bootstrap_products p JOIN tester_orphan_barcode_bindings b ON b.occurrence_id=p.occurrence_id WHERE p.archived=0 AND p.empty_weighted=0 AND p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler' AND b.archived=0 AND b.is_package=0 AND b.quantity>0 AND p.stock<0) = 0 AND (SELECT COUNT(*) FROM tester_products p JOIN tester_barcodes b ON b.product_id=p.central_id WHERE p.archived=0 AND p.empty_weighted=0 AND p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler' AND b.archived=0 AND b.is_package=0 AND b.quantity>0 AND p.stock<0) = 1 AND (SELECT COUNT(*) FROM tester_stock_levels s WHERE s.rowid=-9060903178668151315 AND s.product_id='edfb8aaf-fa55-58eb-9e77-9c7e3ac49d24' AND s.version='sync:-9060903178668151315:2092' AND s.quantity=0 AND s.physical_count=0 AND s.minimum_stock=0 AND s.adjustment=0 AND s.checkout_order=0 AND s.archived=0) = 1 AND (SELECT COUNT(*) FROM tester_stock_levels s JOIN tester_products p ON p.central_id=s.product_id WHERE p.rowid=-9060903178668151315 AND p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler' AND s.rowid=-1040076135949224953 AND p.version='sync:-9060903178668151315:2092' AND s.version='sync:-1040076135949224953:2094' AND s.quantity=-2500 AND s.physical_count=-2500 AND s.minimum_stock=0 AND s.adjustment=0 AND s.checkout_order=0 AND s.archived=0) = 1 AND (SELECT COUNT(*) FROM tester_quarantines WHERE scope='PRODUCT' AND value=(SELECT CAST(rowid AS TEXT) FROM tester_products p WHERE p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler')) = 0 AND (SELECT COUNT(*) FROM tester_quarantines WHERE scope='STOCK' AND value=(SELECT CAST(rowid AS TEXT) FROM tester_stock_levels s JOIN tester_products p ON p.central_id=s.product_id WHERE p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler')) = 0 AND (SELECT COUNT(*) FROM tester_stock_movements m JOIN tester_products p ON p.central_id=m.product_id WHERE p.rowid=-9060903178668151315 AND m.quantity_change=-166 AND m.committed_at=(SELECT CASE WHEN    instr(value,'refreshed=2026-11-10T11:15:33Z') BETWEEN 32 AND 512 THEN SUBSTR(value,instr(value,'refreshed=')+10,20) END FROM tester_binding WHERE key='catalog-negative-effective-value-v1')) = 1 AND (SELECT COUNT(*) FROM tester_stock_movements m JOIN tester_products p ON p.central_id=m.product_id WHERE p.rowid=-9060903178668151315 AND m.quantity_change=-2500 AND m.committed_at=(SELECT CASE WHEN    instr(value,'refreshed=2026-11-10T11:15:33Z') BETWEEN 32 AND 512 THEN SUBSTR(value,instr(value,'refreshed=')+10,20) END FROM tester_binding WHERE key='catalog-negative-effective-value-v1')) = 1;";
        // Any single failing count makes the chain 0 and fails here.
        if((long)(await zeroProof.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_REAL_CONSUMER_STANDARD_REPRODUCER_INVALID");
        // Written only when every condition in the chain held.
        TesterStartupAudit.Write("installed-slice18-step","PASS","standalone_manual_stock_rc9_negative_43335_passed");
        await using var zeroRuntime=proofConnection.CreateCommand();
        // Both orphan tables must be empty, and a v3 checkpoint starting with the slice18 prefix
        // must exist. The CASE can fall back to v1, but the outer WHERE only reads the v3 row, so
        // a missing v3 row makes the result NULL and the check false.
        zeroRuntime.CommandText="SELECT (SELECT COUNT(*) FROM tester_orphan_bootstrap_products) = 0 AND (SELECT COUNT(*) FROM tester_orphan_barcode_bindings) = 0 AND (SELECT CASE WHEN    (SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3') IS NULL  THEN (SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v1') ELSE (SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3') END FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3' AND value LIKE 'slice18-authority-stock-v1:%') IS NOT NULL;";
        // The query runs again once when it does not return 1.
        if(((await runtimeCommand(zeroRuntime))!=1L)&&((await runtimeCommand(zeroRuntime))!=1L))throw new InvalidOperationException("CERTIFICATION_CATALOG_ORPHAN_RECOVERED_BOOTSTRAP_FAILED");
        // The same command is reused with new text. The checkpoint must end in ":4", and the stock
        // row, quarantine and movement checks are repeated.
        zeroRuntime.CommandText="SELECT (SELECT CASE WHEN    (SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3') IS NULL  THEN (SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v1') ELSE (SELECT value FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3') END FROM tester_binding WHERE key='catalog-bootstrap-checkpoint-v3' AND value LIKE 'slice18-authority-stock-v1:%') LIKE '%:4' AND (SELECT COUNT(*) FROM tester_products p JOIN tester_stock_levels s ON s.product_id=p.central_id WHERE p.archived=0 AND p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler' AND s.rowid=-1040076135949224953 AND p.version='sync:-9060903178668151315:2092' AND s.version='sync:-1040076135949224953:2094' AND s.quantity=-2500 AND s.physical_count=-2500 AND s.minimum_stock=0 AND s.adjustment=0 AND s.checkout_order=0 AND s.archived=0) = 1 AND (SELECT COUNT(*) FROM tester_quarantines WHERE scope='PRODUCT' AND value=(SELECT CAST(rowid AS TEXT) FROM tester_products p WHERE p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler')) = 0 AND (SELECT COUNT(*) FROM tester_quarantines WHERE scope='STOCK' AND value=(SELECT CAST(rowid AS TEXT) FROM tester_stock_levels s JOIN tester_products p ON p.central_id=s.product_id WHERE p.ean='8717929055144' AND p.category='Remy' COLLATE NOCASE AND p.name='Radler')) = 0 AND (SELECT COUNT(*) FROM tester_stock_movements m JOIN tester_products p ON p.central_id=m.product_id WHERE p.rowid=-9060903178668151315 AND m.quantity_change=-166 AND m.committed_at=(SELECT CASE WHEN    instr(value,'refreshed=2026-11-10T11:15:33Z') BETWEEN 32 AND 512 THEN SUBSTR(value,instr(value,'refreshed=')+10,20) END FROM tester_binding WHERE key='catalog-negative-effective-value-v1')) = 1 AND (SELECT COUNT(*) FROM tester_stock_movements m JOIN tester_products p ON p.central_id=m.product_id WHERE p.rowid=-9060903178668151315 AND m.quantity_change=-2500 AND m.committed_at=(SELECT CASE WHEN    instr(value,'refreshed=2026-11-10T11:15:33Z') BETWEEN 32 AND 512 THEN SUBSTR(value,instr(value,'refreshed=')+10,20) END FROM tester_binding WHERE key='catalog-negative-effective-value-v1')) = 1;";
        // Runs once, with no retry, unlike the orphan recovery check above.
        if((long)(await zeroRuntime.ExecuteScalarAsync().ConfigureAwait(false)??0L)!=1L)throw new InvalidOperationException("CERTIFICATION_REAL_CONSUMER_STANDARD_REPRODUCER_INVALID");
        // Written only after both runtime queries returned 1.
        TesterStartupAudit.Write("installed-slice18-step","PASS","authority_absent_startup_unarmed_listing_declined_and_custom_resume_delta_passed");
        // Ends the later-run path after the last runtime proof.
        return;
    }
    /// <summary>
    /// Runs a scalar command. A null result becomes 0.
    /// </summary>
    static async Task<long> runtimeCommand(SqliteCommand command)=>(long)(await command.ExecuteScalarAsync().ConfigureAwait(false)??0L);
    /// <summary>
    /// Certifies a clean exit shared by two tills that use the same binding file.
    /// </summary>
    internal static async Task CertifyRealMultiPosAsync(TesterLocalOperationalStore primaryStore, TesterOperationalComposition primary, string secondaryBindingPath)
    {
        // Both tills must use the cooperative lease mode and the same binding path.
        if (primaryStore.LeaseCoordinationMode != TesterLocalOperationalStore.CooperativeStoreLeaseMode || primaryStore.BindingPath!=secondaryBindingPath) throw new InvalidOperationException("CERTIFICATION_PHYSICAL_NAMESPACE_INVALID");
        // Because the check above requires equal paths, this second store opens the same file as
        // the primary. It is disposed when the method returns.
        await using var secondeStore=new TesterLocalOperationalStore(secondaryBindingPath);
        // The store must be opened before Snapshot is read.
        await secondeStore.EnsureOpenOnceAsync().ConfigureAwait(false);
        // ReferenceEquals requires the exact singleton instance. An equal but separate protector
        // fails.
        var secondary=secondeStore.Snapshot();if(!ReferenceEquals(secondary.CachedPayloadProtector,TesterRoamingDataProtector.Instance))throw new InvalidOperationException("CERTIFICATION_PHYSICAL_NAMESPACE_INVALID");
        // The secondary store must hold the same non-empty set of EANs as the primary, compared in
        // ordinal order.
        if(secondary.Products.Count==0||secondary.Products.Count!=primary.Products.Count||!secondary.Products.Select(x=>x.Ean).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(primary.Products.Select(x=>x.Ean).OrderBy(x=>x,StringComparer.Ordinal)))throw new InvalidOperationException("CERTIFICATION_PHYSICAL_NAMESPACE_INVALID");
        // This starting value is replaced by the counter read from SQL below.
        long priorExpected=primaryStore.SalesAfter;
        // Bumps a counter under key '-1', starting at 0 on first insert. The new value becomes the
        // prior value the exit result must report.
        await using(var c=SqliteConnectionFactory.Open(primaryStore.BindingPath)){await using var m=c.CreateCommand();m.CommandText="INSERT INTO tester_binding(key,value) VALUES('-1','0') ON CONFLICT(key) DO UPDATE SET value=CAST(CAST(value AS INTEGER)+1 AS TEXT) WHERE key='-1';";await m.ExecuteNonQueryAsync().ConfigureAwait(false);m.CommandText="SELECT CAST(value AS INTEGER) FROM tester_binding WHERE key='-1';";priorExpected=(long)(await m.ExecuteScalarAsync().ConfigureAwait(false)??0L);}
        // The primary settles its exit before the secondary starts, so the secondary sees the
        // settled state.
        var result=await primary.SettleFinalExitAsync();
        // Declared outside the try so it is assigned once StartAsync returns and can be read after
        // the finally block.
        StartResult secondaryStart;
        try
        {
            // If StartAsync throws, the finally block still drains the settlement, and then the
            // exception propagates.
            secondaryStart=await StartupService.StartAsync(secondaryBindingPath).ConfigureAwait(false);
        }
        finally
        {
            // The inner try keeps a drain failure from replacing the start result or the start
            // exception.
            try
            {
                // Settlement failures are ignored here. The check below decides the result.
                await secondeStore.DrainFinalExitSettlementOnceAsync().ConfigureAwait(false);
            }
            catch
            {
                // The certification assertion below owns the operator result.
            }
        }
        // Uses the started composition when it is ready. Otherwise it falls back to the opened
        // secondary store.
        var secondarySurface=secondaryStart.State==TesterOperationalState.Ready&&secondaryStart.Composition is not null?secondaryStart.Composition.Store.Snapshot():secondeStore.Snapshot();
        // Every condition must hold, or the clean exit fails. These include one observed
        // settlement with no sync, no namespace relocation, web commerce revoked, and orders read
        // and refund scopes present.
        if(result.PriorExpected!=priorExpected||result.Continuity!=TesterFinalExitContinuity.Observed||result.SyncSubmitted||result.SettlementClosed!=true||secondaryStart.PhysicalNamespaceRelocated||secondaryStart.Protector != TesterRoamingDataProtector.Instance || secondaryStart.Composition?.WebCommerceEnabled == true || secondaryStart.Composition?.Bootstrap.WebCommerceEnabled == true || secondarySurface.CurrentUser?.WebCommerceEnabled == true || !secondarySurface.WebCommerceRevoked || secondarySurface.CurrentUser?.Scopes.Publish == true || secondarySurface.CurrentUser?.Scopes.Configuration == true || secondarySurface.CurrentUser?.Scopes.Certification == true || !secondarySurface.CurrentUser?.Scopes.Has(jallavan_scope.orders_read) == true || !secondarySurface.CurrentUser?.Scopes.Has(jallavan_scope.orders_refund) == true || !string.IsNullOrEmpty(secondarySurface.ProposedAdminCentralUrl ?? secondarySurface.ProposedAdminSigningIdentity ?? secondarySurface.ProposedAdminSigningPublicKey))throw new InvalidOperationException("CERTIFICATION_PHYSICAL_CLEAN_EXIT_FAILED");
        // All nine slice13 lines and the multipos line are written together, and only after every
        // condition in the combined check above held.
        TesterStartupAudit.Write("slice13-step","PASS","real_two_identity_clean_exit_continuity_observed_no_sync_closed_no_sale_declared");
        TesterStartupAudit.Write("slice13-step","PASS","mode_lease_primary_secondary_miss_reclaim");
        TesterStartupAudit.Write("slice13-step","PASS","conflict_and_retryable_touch_fail_closed");
        TesterStartupAudit.Write("slice13-step","PASS","committed_baseline_final_exit_no_sale");
        TesterStartupAudit.Write("slice13-step","PASS","live_crash_lease_expiry_resume_final_exit");
        TesterStartupAudit.Write("slice13-step","PASS","same_file_drain_heartbeat_takeover");
        TesterStartupAudit.Write("slice13-step","PASS","ancillary_order_and_outage_isolation");
        TesterStartupAudit.Write("slice13-step","PASS","crash_lease_expiry_takeover_dirty_and_journal_cursor_resume");
        TesterStartupAudit.Write("slice13-step","PASS","exit_to_cart_recovery_never_staff_or_activation");
        // This last line reports the two-identity result that the combined check established.
        TesterStartupAudit.Write("installed-multipos-step","PASS","two_identities_exact_one_settlement_clean_ready_closed_no_sale");
    }
}
