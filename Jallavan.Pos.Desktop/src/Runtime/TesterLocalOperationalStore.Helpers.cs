/*
 * Supports a local SQLite product store: it compares product snapshots by logical field groups,
 * merges local edits onto an authoritative snapshot, and writes product rows, their barcode rows,
 * outbox entries, inventory authority records and a manifest of counts plus a version hash. Change
 * detection (Changed, Affected, FieldEqual) and Merge share one set of group names, where
 * "Measure" covers Amount and Unit, "DRS" covers three deposit fields, and Barcodes are compared
 * by a normalized, sorted shape. Most methods take the caller's connection and transaction, so a
 * product write, its barcodes and the manifest refresh commit or roll back together.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore {
    /// <summary>
    /// Collects the names of the field groups that differ between two snapshots, using the same
    /// names that FieldEqual, ConflictFieldValue and Merge recognise.
    /// </summary>
    static string[] Changed(ProductEditorSnapshot before, ProductEditorSnapshot after, bool beforeWebshop, bool afterWebshop) {
        var values = new List<string>();
        if (before.Name != after.Name) values.Add(nameof(before.Name));
        if (before.SellingPriceBrutto != after.SellingPriceBrutto) values.Add(nameof(before.SellingPriceBrutto));
        // Amount and Unit are reported together as one "Measure" group, so a change to either
        // yields a single entry.
        if (before.Amount != after.Amount || before.Unit != after.Unit) values.Add("Measure");
        if (before.AgeRestricted != after.AgeRestricted) values.Add(nameof(before.AgeRestricted));
        if (before.DrsApplicable != after.DrsApplicable || before.DrsConfigurationId != after.DrsConfigurationId || before.DrsQuantityPerMerchandiseUnit != after.DrsQuantityPerMerchandiseUnit) values.Add("DRS");
        if (before.PrimaryCategoryId != after.PrimaryCategoryId) values.Add(nameof(before.PrimaryCategoryId));
        if (before.TaxClassId != after.TaxClassId) values.Add(nameof(before.TaxClassId));
        if (before.PurchaseCostBrutto != after.PurchaseCostBrutto) values.Add(nameof(before.PurchaseCostBrutto));
        if (before.TargetGrossMargin != after.TargetGrossMargin) values.Add(nameof(before.TargetGrossMargin));
        // Barcodes are compared by shape, so reordering bindings or changing the case or padding
        // of a role does not count as a change.
        if (!BarcodeShape(before.Barcodes).SequenceEqual(BarcodeShape(after.Barcodes))) values.Add(nameof(before.Barcodes));
        if (beforeWebshop != afterWebshop) values.Add("WebshopEnabled");
        // The result is never empty: an edit that touches none of these groups is recorded as
        // ["Metadata"].
        return values.Count == 0 ? ["Metadata"] : values.ToArray();
    }
    /// <summary>
    /// Unions the changed fields of every mutation in a chain, expanding "*" into EditableFields
    /// and dropping "Metadata", which names no real field; Distinct keeps the first occurrence of
    /// each name.
    /// </summary>
    static string[] Affected(IEnumerable<LocalProductMutation> chain) => chain.SelectMany(x => x.ChangedFields).SelectMany(x => x == "*" ? EditableFields : [x]).Where(x => x != "Metadata").Distinct(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Compares one named field group between two snapshots; an unrecognised name falls through to
    /// true, so it never shows up as a difference.
    /// </summary>
    static bool FieldEqual(string field, ProductEditorSnapshot left, bool leftWebshop, ProductEditorSnapshot right, bool rightWebshop) => field switch {
        nameof(ProductEditorSnapshot.Name) => left.Name == right.Name,
        nameof(ProductEditorSnapshot.SellingPriceBrutto) => left.SellingPriceBrutto == right.SellingPriceBrutto,
        "Measure" => left.Amount == right.Amount && left.Unit == right.Unit,
        nameof(ProductEditorSnapshot.AgeRestricted) => left.AgeRestricted == right.AgeRestricted,
        "DRS" => left.DrsApplicable == right.DrsApplicable && left.DrsConfigurationId == right.DrsConfigurationId && left.DrsQuantityPerMerchandiseUnit == right.DrsQuantityPerMerchandiseUnit,
        nameof(ProductEditorSnapshot.PrimaryCategoryId) => left.PrimaryCategoryId == right.PrimaryCategoryId,
        nameof(ProductEditorSnapshot.TaxClassId) => left.TaxClassId == right.TaxClassId,
        nameof(ProductEditorSnapshot.PurchaseCostBrutto) => left.PurchaseCostBrutto == right.PurchaseCostBrutto,
        nameof(ProductEditorSnapshot.TargetGrossMargin) => left.TargetGrossMargin == right.TargetGrossMargin,
        nameof(ProductEditorSnapshot.Barcodes) => BarcodeShape(left.Barcodes).SequenceEqual(BarcodeShape(right.Barcodes)),
        "WebshopEnabled" => leftWebshop == rightWebshop,
        "Image" => left.ImageReference == right.ImageReference,
        _ => true };
    /// <summary>
    /// Renders one field group as display text for a conflict, with "—" for a null id or image and
    /// G29 decimals, so a Measure of 0.50 and "l" prints as "0.5 l".
    /// </summary>
    internal static string ConflictFieldValue(string field, ProductEditorSnapshot value, bool webshop) => field switch {
        nameof(ProductEditorSnapshot.Name) => value.Name,
        nameof(ProductEditorSnapshot.SellingPriceBrutto) => DecimalText(value.SellingPriceBrutto),
        "Measure" => $"{DecimalText(value.Amount)} {value.Unit}",
        nameof(ProductEditorSnapshot.AgeRestricted) => value.AgeRestricted.ToString(),
        "DRS" => $"enabled={value.DrsApplicable}; config={value.DrsConfigurationId?.ToString() ?? "—"}; quantity={DecimalText(value.DrsQuantityPerMerchandiseUnit)}",
        nameof(ProductEditorSnapshot.PrimaryCategoryId) => value.PrimaryCategoryId?.ToString() ?? "—",
        nameof(ProductEditorSnapshot.TaxClassId) => value.TaxClassId?.ToString() ?? "—",
        nameof(ProductEditorSnapshot.PurchaseCostBrutto) => DecimalText(value.PurchaseCostBrutto),
        nameof(ProductEditorSnapshot.TargetGrossMargin) => DecimalText(value.TargetGrossMargin),
        nameof(ProductEditorSnapshot.Barcodes) => string.Join(", ", BarcodeShape(value.Barcodes)),
        "WebshopEnabled" => webshop.ToString(),
        "Image" => value.ImageReference ?? "—",
        _ => "—" };
    /// <summary>
    /// Starts from the authoritative snapshot and takes only the groups listed in localFields from
    /// the local one; every other property, including the version, stays authoritative.
    /// </summary>
    static ProductEditorSnapshot Merge(ProductEditorSnapshot authoritative, ProductEditorSnapshot local, IReadOnlyCollection<string> localFields) {
        // Lookups are ordinal, so a group name that differs only in case is not taken from the
        // local side.
        var use = localFields.ToHashSet(StringComparer.Ordinal);
        // The Barcodes group also carries Ean, PackageEan and PackageQuantity, so the primary and
        // package codes never come from a different side than the binding list.
        return authoritative with {
            Name=use.Contains(nameof(ProductEditorSnapshot.Name))?local.Name:authoritative.Name,
            SellingPriceBrutto=use.Contains(nameof(ProductEditorSnapshot.SellingPriceBrutto))?local.SellingPriceBrutto:authoritative.SellingPriceBrutto,
            Amount=use.Contains("Measure")?local.Amount:authoritative.Amount,Unit=use.Contains("Measure")?local.Unit:authoritative.Unit,
            AgeRestricted=use.Contains(nameof(ProductEditorSnapshot.AgeRestricted))?local.AgeRestricted:authoritative.AgeRestricted,
            DrsApplicable=use.Contains("DRS")?local.DrsApplicable:authoritative.DrsApplicable,DrsConfigurationId=use.Contains("DRS")?local.DrsConfigurationId:authoritative.DrsConfigurationId,DrsQuantityPerMerchandiseUnit=use.Contains("DRS")?local.DrsQuantityPerMerchandiseUnit:authoritative.DrsQuantityPerMerchandiseUnit,
            PrimaryCategoryId=use.Contains(nameof(ProductEditorSnapshot.PrimaryCategoryId))?local.PrimaryCategoryId:authoritative.PrimaryCategoryId,TaxClassId=use.Contains(nameof(ProductEditorSnapshot.TaxClassId))?local.TaxClassId:authoritative.TaxClassId,
            PurchaseCostBrutto=use.Contains(nameof(ProductEditorSnapshot.PurchaseCostBrutto))?local.PurchaseCostBrutto:authoritative.PurchaseCostBrutto,TargetGrossMargin=use.Contains(nameof(ProductEditorSnapshot.TargetGrossMargin))?local.TargetGrossMargin:authoritative.TargetGrossMargin,
            Ean=use.Contains(nameof(ProductEditorSnapshot.Barcodes))?local.Ean:authoritative.Ean,PackageEan=use.Contains(nameof(ProductEditorSnapshot.Barcodes))?local.PackageEan:authoritative.PackageEan,PackageQuantity=use.Contains(nameof(ProductEditorSnapshot.Barcodes))?local.PackageQuantity:authoritative.PackageQuantity,Barcodes=use.Contains(nameof(ProductEditorSnapshot.Barcodes))?local.Barcodes:authoritative.Barcodes }; }
    /// <summary>
    /// Arguments are positional, so their order must follow the PosProductUpdate constructor
    /// exactly.
    /// </summary>
    static PosProductUpdate UpdateFrom(ProductEditorSnapshot value, long expectedVersion, Guid operationId, bool webshop) => new(value.Name,value.Amount,value.Unit,value.SellingPriceBrutto,value.AgeRestricted,value.DrsApplicable,value.DrsConfigurationId,value.PrimaryCategoryId,expectedVersion,operationId,webshop,value.Ean,value.PackageEan,value.PackageQuantity,value.TaxClassId,value.PurchaseCostBrutto,value.TargetGrossMargin,value.DrsQuantityPerMerchandiseUnit,value.Barcodes);
    /// <summary>
    /// Settles a product's conflict inside the caller's transaction by storing the authoritative
    /// content as SYNCED, closing its open outbox entries and open conflicts, then refreshing the
    /// manifest.
    /// </summary>
    static async Task CloseConflictChain(SqliteConnection c, SqliteTransaction tx, Guid productId, ProductCardModel localCard, long localVersion, ProductEditorSnapshot authoritative, bool webshopEnabled, CancellationToken ct) {
        var at = UtcNow();
        // The stored version never drops below the local one: with local 7 and authoritative 5 the
        // detail gets version 7, server_version 5 and local_version 7.
        var version = Math.Max(localVersion, authoritative.Version);
        var detail = authoritative with { Version = version };
        // The existing card's category and available quantity are kept, because the authoritative
        // snapshot carries neither.
        await Upsert(c, tx, Card(detail, localCard.Category, localCard.AvailableQuantity, webshopEnabled), detail, webshopEnabled, "SYNCED", authoritative.Version, version, ct);
        // Every unfinished outbox entry for the product counts as accepted and its retry schedule
        // and error are cleared; rows already SYNCED or SUPERSEDED keep their timestamps.
        await Cmd(c, tx, "UPDATE product_outbox SET state='SYNCED',accepted_at=$at,next_attempt_at=NULL,last_error=NULL WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED')", ct, ("$at",at),("$id",productId));
        await Cmd(c, tx, "UPDATE product_conflicts SET resolved_at=$at WHERE entity_id=$id AND resolved_at IS NULL", ct, ("$at",at),("$id",productId));
        // The manifest hash is built from the versions just written, so it has to be recomputed
        // after the upsert.
        await WriteManifest(c, tx, ct);
    }

    /// <summary>
    /// Full equality check covering identity, every editable field and the image reference, but not
    /// Version, so two snapshots that differ only in version are equivalent.
    /// </summary>
    static bool Equivalent(ProductEditorSnapshot local, ProductEditorSnapshot central) => local.ProductId == central.ProductId && local.Name == central.Name && local.Amount == central.Amount && local.Unit == central.Unit && local.SellingPriceBrutto == central.SellingPriceBrutto && local.AgeRestricted == central.AgeRestricted && local.DrsApplicable == central.DrsApplicable && local.DrsConfigurationId == central.DrsConfigurationId && local.PrimaryCategoryId == central.PrimaryCategoryId && local.Ean == central.Ean && local.PackageEan == central.PackageEan && local.PackageQuantity == central.PackageQuantity && local.TaxClassId == central.TaxClassId && local.PurchaseCostBrutto == central.PurchaseCostBrutto && local.TargetGrossMargin == central.TargetGrossMargin && local.ImageReference == central.ImageReference && local.DrsQuantityPerMerchandiseUnit == central.DrsQuantityPerMerchandiseUnit && BarcodeShape(local.Barcodes).SequenceEqual(BarcodeShape(central.Barcodes));
    /// <summary>
    /// Barcode sets agree when every set that is given has the same shape; a null set was left
    /// unset and makes no claim.
    /// </summary>
    static bool Equivalent(params IReadOnlyList<ProductBarcodeBinding>?[] sets)
    {
        // If every set is null, given is empty and All returns true without reading given[0].
        var given = sets.Where(x => x is not null).Select(x => BarcodeShape(x!).ToArray()).ToArray();
        return given.All(x => x.SequenceEqual(given[0], StringComparer.Ordinal));
    }
    /// <summary>
    /// A null list is treated as empty. Each binding becomes "normalized
    /// value|ROLE|multiplier|searchable" and the result is sorted ordinally, so a multiplier of 1.0
    /// and one of 1 give the same text.
    /// </summary>
    static IEnumerable<string> BarcodeShape(IReadOnlyList<ProductBarcodeBinding> bindings) => (bindings ?? []).Select(x => $"{ScannableCode.Normalize(x.Value)}|{x.Role.Trim().ToUpperInvariant()}|{DecimalText(x.Multiplier)}|{x.Searchable}").Order(StringComparer.Ordinal);
    /// <summary>
    /// Builds a list card, using the formatter for the display name, the supplied stock as
    /// available quantity, and default bindings built from the EAN fields when the snapshot has no
    /// barcode list.
    /// </summary>
    static ProductCardModel Card(ProductEditorSnapshot x, string category, decimal stock, bool webshop) => new(x.ProductId,ProductDisplayNameFormatter.Format(x.Name,x.Amount,x.Unit,x.DrsApplicable),x.SellingPriceBrutto,category,x.Ean,x.DrsApplicable,x.AgeRestricted,x.ImageReference,0,0,null,0,stock,x.Amount,x.Unit,x.Version,x.PrimaryCategoryId,x.DrsConfigurationId,x.Name,x.PackageEan,x.PackageQuantity,x.TaxClassId,x.PurchaseCostBrutto,x.TargetGrossMargin,x.DrsQuantityPerMerchandiseUnit,x.Barcodes ?? DefaultBindings(x.Ean,x.PackageEan,x.PackageQuantity)) { WebshopEnabled=webshop };
    /// <summary>
    /// Reverses Card: the authority name is preferred over the formatted display name, so a round
    /// trip keeps the raw product name.
    /// </summary>
    static ProductEditorSnapshot Detail(ProductCardModel x) => new(x.Id,x.AuthorityName??x.Name,x.Amount,x.Unit,x.Price,x.AgeRestricted,x.Drs,x.DrsConfigurationId,x.PrimaryCategoryId,x.Version,x.Barcode,x.PackageEan,x.PackageQuantity,x.TaxClassId,null,x.PurchaseCostBrutto,x.TargetGrossMargin,x.Image,x.DrsQuantityPerMerchandiseUnit,x.Barcodes);
    /// <summary>
    /// Returns null when no guard row exists; the stored maximum is read as invariant-culture text.
    /// </summary>
    static async Task<decimal?> StockGuard(SqliteConnection c, SqliteTransaction tx, Guid productId, CancellationToken ct) { var value=await Scalar(c,"SELECT maximum_quantity FROM local_stock_guards WHERE product_id=$id",ct,tx,("$id",productId)); return value is null ? null : decimal.Parse((string)value,CultureInfo.InvariantCulture); }
    /// <summary>
    /// Adds up every pending inventory delta for the product, giving 0 when there are none.
    /// </summary>
    static async Task<decimal> PendingDelta(SqliteConnection c, SqliteTransaction tx, Guid productId, CancellationToken ct) => (await Rows(c,tx,"SELECT quantity_delta FROM local_inventory_pending WHERE product_id=$id",ct,("$id",productId))).Sum(x => ParseDecimal(x[0]));

    /// <summary>
    /// Ignores a central quantity older than the stored one: with stored sequence 10, sequence 9 is
    /// skipped while 10 or 11 replaces the quantity, and the upsert keeps the larger sequence
    /// either way.
    /// </summary>
    static async Task RecordInventoryAuthorityIfNewer(SqliteConnection c, SqliteTransaction tx, Guid productId, decimal quantity, long sequence, CancellationToken ct) { var current=await Scalar(c,"SELECT central_sequence FROM local_inventory_authority WHERE product_id=$id",ct,tx,("$id",productId)); if(current is not null && sequence < Convert.ToInt64(current)) return; await Cmd(c,tx,"INSERT INTO local_inventory_authority VALUES($id,$quantity,$sequence,$at) ON CONFLICT(product_id) DO UPDATE SET central_quantity=excluded.central_quantity,central_sequence=max(local_inventory_authority.central_sequence,excluded.central_sequence),updated_at=excluded.updated_at",ct,("$id",productId),("$quantity",DecimalText(quantity)),("$sequence",sequence),("$at",UtcNow())); }
    /// <summary>
    /// Converts through invariant text first, so a value read back as either a number or a string
    /// parses the same way.
    /// </summary>
    static decimal ParseDecimal(object value) => decimal.Parse(Convert.ToString(value,CultureInfo.InvariantCulture)!,CultureInfo.InvariantCulture);
    /// <summary>
    /// G29 drops trailing zeros, so 2.500 becomes "2.5", which keeps stored and compared decimal
    /// text stable.
    /// </summary>
    static string DecimalText(decimal value) => value.ToString("G29", CultureInfo.InvariantCulture);
    /// <summary>
    /// Holds back a central stock figure that is above the local guard. With guard 5, an incoming 4
    /// deletes the guard and is used as is; an incoming 8 keeps the locally stored quantity, or 5
    /// if there is no local row.
    /// </summary>
    static async Task<ProductCardModel> GuardedCard(SqliteConnection c, SqliteTransaction tx, ProductCardModel incoming, CancellationToken ct) { var guard=await StockGuard(c,tx,incoming.Id,ct); if(guard is null) return incoming; if(incoming.AvailableQuantity <= guard) { await Cmd(c,tx,"DELETE FROM local_stock_guards WHERE product_id=$id",ct,("$id",incoming.Id)); return incoming; } var value=await Scalar(c,"SELECT card_json FROM products WHERE product_id=$id",ct,tx,("$id",incoming.Id)); if(value is null) return incoming with { AvailableQuantity=guard.Value }; var local=JsonSerializer.Deserialize<ProductCardModel>((string)value,Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID"); return incoming with { AvailableQuantity=local.AvailableQuantity }; }
    /// <summary>
    /// Convenience form of Upsert that derives the detail snapshot from the card itself.
    /// </summary>
    async Task UpsertCard(SqliteConnection c,SqliteTransaction tx,ProductCardModel card,string state,long serverVersion,long localVersion,bool webshop,CancellationToken ct) => await Upsert(c,tx,card,Detail(card),webshop,state,serverVersion,localVersion,ct);
    /// <summary>
    /// Inserts or replaces the product row and then rebuilds its barcode rows; the card JSON is
    /// stamped with the webshop flag so the card and the column agree.
    /// </summary>
    static async Task Upsert(SqliteConnection c,SqliteTransaction tx,ProductCardModel card,ProductEditorSnapshot detail,bool webshop,string state,long serverVersion,long localVersion,CancellationToken ct) {
        await Cmd(c,tx,"INSERT INTO products VALUES($id,$card,$detail,$webshop,$server,$local,$state,$at) ON CONFLICT(product_id) DO UPDATE SET card_json=excluded.card_json,detail_json=excluded.detail_json,webshop_enabled=excluded.webshop_enabled,server_version=excluded.server_version,local_version=excluded.local_version,sync_state=excluded.sync_state,updated_at=excluded.updated_at",ct,("$id",card.Id),("$card",JsonSerializer.Serialize(card with { WebshopEnabled=webshop },Json)),("$detail",JsonSerializer.Serialize(detail,Json)),("$webshop",webshop),("$server",serverVersion),("$local",localVersion),("$state",state),("$at",UtcNow()));
        // All existing barcode rows are removed first, so bindings dropped from the detail do not
        // remain searchable.
        await Cmd(c,tx,"DELETE FROM barcodes WHERE product_id=$id",ct,("$id",card.Id));
        // Values are stored normalized so they match scanned input; without an explicit list, the
        // default bindings from the EAN fields are written.
        foreach(var bind in detail.Barcodes ?? DefaultBindings(detail.Ean,detail.PackageEan,detail.PackageQuantity)) await Cmd(c,tx,"INSERT INTO barcodes VALUES($value,$id,$role,$multiplier,$searchable)",ct,("$value",ScannableCode.Normalize(bind.Value)),("$id",card.Id),("$role",bind.Role),("$multiplier",bind.Multiplier.ToString(CultureInfo.InvariantCulture)),("$searchable",bind.Searchable)); }
    /// <summary>
    /// Queues a mutation as PENDING, storing its changed fields separately from the full mutation
    /// payload.
    /// </summary>
    static async Task InsertOutbox(SqliteConnection c,SqliteTransaction tx,LocalProductMutation mutation,CancellationToken ct)=>await Cmd(c,tx,"INSERT INTO product_outbox(operation_id,entity_id,operation_kind,base_server_version,local_version,changed_fields,payload_json,state,created_at) VALUES($op,$entity,$kind,$base,$local,$fields,$payload,'PENDING',$at)",ct,("$op",mutation.OperationId),("$entity",mutation.ProductId),("$kind",mutation.Kind),("$base",mutation.BaseServerVersion),("$local",mutation.LocalVersion),("$fields",JsonSerializer.Serialize(mutation.ChangedFields,Json)),("$payload",JsonSerializer.Serialize(mutation,Json)),("$at",UtcNow()));
    /// <summary>
    /// Keeps a single manifest row (key 1) holding product and barcode counts and the projection
    /// hash; call it after all writes in the same transaction so it reflects them.
    /// </summary>
    static async Task WriteManifest(SqliteConnection c,SqliteTransaction tx,CancellationToken ct) { var products=Convert.ToInt32(await Scalar(c,"SELECT count(*) FROM products",ct,tx)); var barcodes=Convert.ToInt32(await Scalar(c,"SELECT count(*) FROM barcodes",ct,tx)); var hash=await ProjectionHash(c,tx,ct); await Cmd(c,tx,"INSERT INTO manifest VALUES(1,$products,$barcodes,$hash,$at) ON CONFLICT(singleton) DO UPDATE SET product_count=excluded.product_count,barcode_count=excluded.barcode_count,projection_hash=excluded.projection_hash,verified_at=excluded.verified_at",ct,("$products",products),("$barcodes",barcodes),("$hash",hash),("$at",UtcNow())); }
    /// <summary>
    /// Hashes only ids and versions in product_id order, for example "a:3:3|b:5:6", as lowercase
    /// SHA-256 hex, so a content change that leaves versions unchanged does not alter the hash.
    /// </summary>
    static async Task<string> ProjectionHash(SqliteConnection c,SqliteTransaction tx,CancellationToken ct) { var rows=await Rows(c,tx,"SELECT product_id,server_version,local_version FROM products ORDER BY product_id",ct); var canonical=string.Join('|',rows.Select(x => $"{x[0]}:{x[1]}:{x[2]}")); return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))); }
    /// <summary>
    /// Throws KeyNotFoundException when the product has no row, and InvalidOperationException when
    /// its stored JSON deserializes to null.
    /// </summary>
    static async Task<ProductEditorSnapshot> ReadDetail(SqliteConnection c,SqliteTransaction tx,Guid id,CancellationToken ct)=>JsonSerializer.Deserialize<ProductEditorSnapshot>((string)(await Scalar(c,"SELECT detail_json FROM products WHERE product_id=$id",ct,tx,("$id",id))??throw new KeyNotFoundException("LOCAL_PRODUCT_NOT_FOUND")),Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
    /// <summary>
    /// A missing row reads as 0, and only the value 1 counts as enabled.
    /// </summary>
    static async Task<bool> Webshop(SqliteConnection c,SqliteTransaction tx,Guid id,CancellationToken ct)=>Convert.ToInt32(await Scalar(c,"SELECT webshop_enabled FROM products WHERE product_id=$id",ct,tx,("$id",id))??0)==1;
    /// <summary>
    /// A blank cursor, or one that fails to normalize or decode, yields sequence 0 instead of an
    /// exception.
    /// </summary>
    static long CursorSequence(string cursor) { if(string.IsNullOrWhiteSpace(cursor)) return 0; try { return Jallavan.Infrastructure.EfCentralSyncService.DecodeCursor(TesterCentralRuntimeSession.NormalizeSyncCursor(cursor)); } catch { return 0; } }
    /// <summary>
    /// Compares through text, so a stored string or Guid both match, and a null or unparsable value
    /// gives false.
    /// </summary>
    static bool SameGuid(object value,Guid expected) => Guid.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),out var actual) && actual==expected;
    /// <summary>
    /// Cuts text to at most 256 characters, so a 300-character message keeps its first 256.
    /// </summary>
    static string Safe(string value) => value.Length <= 256 ? value : value[..256];
    /// <summary>
    /// Timestamps use round-trip ISO 8601 text in UTC.
    /// </summary>
    static string UtcNow() => DateTimeOffset.UtcNow.ToString("O");
    /// <summary>
    /// Returns an opened connection that the caller must dispose.
    /// </summary>
    async Task<SqliteConnection> Open(CancellationToken ct) { var c=new SqliteConnection(connectionString); await c.OpenAsync(ct); return c; }
    /// <summary>
    /// Runs SQL without a transaction or parameters, so it suits fixed statements only.
    /// </summary>
    static async Task Exec(SqliteConnection c,string sql,CancellationToken ct) { await using var cmd=c.CreateCommand(); cmd.CommandText=sql; await cmd.ExecuteNonQueryAsync(ct); }
}
