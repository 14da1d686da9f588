/*
 * StableCatalogue captures rows for a reader scope from an atomic source, checks them, and holds
 * each accepted set as an immutable snapshot for two minutes, which readers page through by id.
 * RefreshAsync captures a fresh snapshot and diffs it against a still-live prior one into an
 * ordered Delta. On the consuming side, SnapshotAssembler rebuilds a snapshot from pages taken in
 * offset order and checks its count and digest. Apply moves a published row list forward by one
 * Delta. The cache is shared by every call and is guarded by gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Jallavan.M2Correction;
/// <summary>Every reader binds while one immutable snapshot remains unexpired; absence/expiry is deterministic resnapshot-required, never fallback/race.</summary>
public sealed class StableCatalogue(IAtomicCatalogueSource source, Func<DateTimeOffset> now){
    public const string Contract = "catalogue-projection-v2";
    /// <summary>
    /// Keyed by snapshot id and touched only while gate is held.
    /// </summary>
    readonly Dictionary<string, Stored> cache = new(StringComparer.Ordinal);
    readonly object gate = new();
    static readonly HashSet<string> kinds = new(new[]{"PRODUCT","PRODUCT_BARCODE","CATEGORY","CATEGORY_ASSIGNMENT","STOCK","TAX_CLASS","TAX_RATE","DRS","IMAGE","WOO_MAPPING","LEGACY_ID","VISIBILITY"}, StringComparer.Ordinal);
    sealed record Stored(SnapshotHeader Header, Row[] Rows);
    public async Task<SnapshotHeader> BeginAsync(ReaderScope scope, CancellationToken ct = default){
        CatalogueDigest.Scope(scope); ct.ThrowIfCancellationRequested();
        var rows = CatalogueDigest.Ordered(await source.CaptureAsync(scope, ct)); ct.ThrowIfCancellationRequested();
        // Rejects more than 200,000 rows, an empty id, a non-positive version, an unlisted kind, a
        // null payload, or two rows that share a key.
        if(rows.Length>200_000 || rows.Any(r=>r.Id==Guid.Empty||r.Version<=0||!kinds.Contains(r.Kind)||r.Payload is null) || rows.Select(CatalogueDigest.Key).Distinct(StringComparer.Ordinal).Count()!=rows.Length) throw new InvalidOperationException("SNAPSHOT_AMBIGUOUS_OR_OVERSIZED");
        long bytes=0;
        // The UTF-8 byte total runs across all rows and is capped at 64 MiB (67,108,864). Each
        // payload must parse to a JSON object. Rows other than TAX_CLASS, TAX_RATE and DRS must
        // name the scope's tenant.
        foreach(var row in rows){bytes+=System.Text.Encoding.UTF8.GetByteCount(row.Payload!); if(bytes>67_108_864)throw new InvalidOperationException("SNAPSHOT_PAYLOAD_BOUND"); using var d=System.Text.Json.JsonDocument.Parse(row.Payload!);var e=d.RootElement;if(e.ValueKind!=System.Text.Json.JsonValueKind.Object)throw new InvalidOperationException("SNAPSHOT_OBJECT_REQUIRED");if(!new[]{"TAX_CLASS","TAX_RATE","DRS"}.Contains(row.Kind)&&(!e.TryGetProperty("TenantId",out var t)||t.GetGuid()!=scope.TenantId))throw new UnauthorizedAccessException("ROW_TENANT_SCOPE_MISMATCH");
            // STOCK rows must also belong to the scope's store.
            if(row.Kind=="STOCK")if(!e.TryGetProperty("StoreId",out var t2)||t2.GetGuid()!=scope.StoreId)throw new UnauthorizedAccessException("ROW_STORE_SCOPE_MISMATCH");}
        var header=new SnapshotHeader(Contract,"cat2:"+Guid.NewGuid().ToString("N"),scope,CatalogueDigest.Hash(rows),rows.Length,now().AddMinutes(2));
        // Expired snapshots are purged first. If four live ones remain, the new snapshot is
        // refused rather than evicting one, so a fifth concurrent reader fails until one of the
        // four expires.
        lock(gate){foreach(var k in cache.Where(p=>p.Value.Header.ExpiresAt<=now()).Select(p=>p.Key).ToArray())cache.Remove(k); if(cache.Count>=4)throw new InvalidOperationException("SNAPSHOT_CAPACITY_NO_EVICTION"); cache.Add(header.SnapshotId,new(header,rows));}
        return header;
    }
    /// <summary>
    /// Callers must hold gate. A snapshot at exactly ExpiresAt already counts as expired.
    /// </summary>
    Stored Get(ReaderScope scope,string id){CatalogueDigest.Scope(scope);if(!cache.TryGetValue(id,out var s)||s.Header.ExpiresAt<=now())throw new InvalidOperationException("RESNAPSHOT_REQUIRED_NO_V1_FALLBACK");return s.Header.Scope==scope?s:throw new UnauthorizedAccessException("SNAPSHOT_SCOPE_MISMATCH");}
    /// <summary>
    /// An offset equal to the row count is allowed and yields an empty final page. Example: with
    /// 2,500 rows, offset 2000 and size 1000 return 500 rows, and next is 2500, which is not below
    /// 2500, so it becomes null.
    /// </summary>
    public Page Read(ReaderScope scope,string id,int offset,int size){lock(gate){var s=Get(scope,id);if(size<1||size>1000||offset<0||offset>s.Rows.Length)throw new InvalidOperationException("PAGE_RANGE_INVALID");var rows=s.Rows.Skip(offset).Take(size).ToArray();int next=offset+rows.Length;return new(s.Header,offset,Array.AsReadOnly(rows),next<s.Rows.Length?next:null);}}
    public async Task<Delta> RefreshAsync(ReaderScope scope,string priorId,CancellationToken ct=default){
        // An absent, expired or evicted prior snapshot stops the refresh.
        Stored prior; lock(gate)prior=Get(scope,priorId); var next=await BeginAsync(scope,ct); Stored current; lock(gate){Get(scope,priorId); current=Get(scope,next.SnapshotId);}
        var before=prior.Rows.ToDictionary(CatalogueDigest.Key,StringComparer.Ordinal); var after=current.Rows.ToDictionary(CatalogueDigest.Key,StringComparer.Ordinal);
        // Rows compare by record equality, so any changed field makes an UPSERT.
        var changes=new List<Change>(); foreach(var r in current.Rows)if(!before.TryGetValue(CatalogueDigest.Key(r),out var old)||old!=r)changes.Add(new("UPSERT",r));
        foreach(var r in prior.Rows)if(!after.ContainsKey(CatalogueDigest.Key(r)))changes.Add(new("DELETE",r));
        // Sorting by key makes the change order deterministic.
        return new(prior.Header,current.Header,changes.OrderBy(c=>CatalogueDigest.Key(c.Value),StringComparer.Ordinal).ToArray());
    }
}
public sealed class SnapshotAssembler(SnapshotHeader expected, Func<DateTimeOffset> now){
    readonly List<Row> rows=[]; readonly HashSet<string> keys=new(StringComparer.Ordinal); int next; bool finished;
    /// <summary>
    /// Each page must carry the expected header and start at the running offset. Example: after a
    /// full first page, next is 1000, and that page's NextOffset must also be 1000.
    /// </summary>
    public void Add(Page p){ if(finished||p.Header!=expected||p.Offset!=next||expected.Contract!=StableCatalogue.Contract||now()>=expected.ExpiresAt||p.Items.Count>1000)throw new InvalidOperationException("PAGE_SCOPE_ORDER_OR_EXPIRY"); if(p.Items.Count==0&&p.NextOffset is not null)throw new InvalidOperationException("EMPTY_NONTERMINAL_PAGE"); foreach(var r in p.Items)if(!keys.Add(CatalogueDigest.Key(r)))throw new InvalidOperationException("DUPLICATE_PAGE_ENTITY");else rows.Add(r); next+=p.Items.Count; if(p.NextOffset!=null&&p.NextOffset!=next)throw new InvalidOperationException("PAGE_GAP"); finished=p.NextOffset is null;}
    public IReadOnlyList<Row> Finish()=>finished&&now()<expected.ExpiresAt&&rows.Count==expected.Count&&CatalogueDigest.Hash(rows)==expected.Digest?Array.AsReadOnly(rows.ToArray()):throw new InvalidOperationException("INCOMPLETE_OR_CORRUPT_SNAPSHOT_NO_CURSOR_ADVANCE");
    /// <summary>
    /// Each key may appear once. DELETE must remove an existing row. The result is reordered and
    /// must match the target count and digest.
    /// </summary>
    public static IReadOnlyList<Row> Apply(IReadOnlyList<Row> current,ReaderScope scope,string publishedId,Delta d,DateTimeOffset asOf){if(asOf>=d.From.ExpiresAt||asOf>=d.To.ExpiresAt)throw new InvalidOperationException("DELTA_EXPIRED_RESNAPSHOT_REQUIRED");if(d.From.Scope!=scope||d.To.Scope!=scope||d.From.Contract!=StableCatalogue.Contract||d.To.Contract!=StableCatalogue.Contract||publishedId!=d.From.SnapshotId||CatalogueDigest.Hash(current)!=d.From.Digest)throw new InvalidOperationException("DELTA_BASE_SCOPE_MISMATCH");var m=current.ToDictionary(CatalogueDigest.Key,StringComparer.Ordinal);var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var c in d.Changes){var k=CatalogueDigest.Key(c.Value);if(!seen.Add(k))throw new InvalidOperationException("AMBIGUOUS_DELTA");if(c.Action=="DELETE"){if(!m.Remove(k))throw new InvalidOperationException("DELETE_UNKNOWN_ENTITY");}else if(c.Action=="UPSERT")m[k]=c.Value;else throw new InvalidOperationException("UNKNOWN_DELTA_ACTION");}var ordered=CatalogueDigest.Ordered(m.Values);if(ordered.Length!=d.To.Count||CatalogueDigest.Hash(ordered)!=d.To.Digest)throw new InvalidOperationException("DELTA_INCOMPLETE_NO_CURSOR_ADVANCE");return ordered;}
}
