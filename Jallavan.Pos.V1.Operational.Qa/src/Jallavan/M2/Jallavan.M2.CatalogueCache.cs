/*
 * Keeps one accepted catalogue snapshot as a JSON file under a root confined to the candidate
 * root, and builds new snapshots from a transport before publishing them. CatalogueClient either
 * pages through a full snapshot (Bootstrap) or applies a delta to the stored one (Refresh). Both
 * paths go through Accept, which validates the projections and, if a prior exists, checks
 * identities and row versions against it before calling CatalogueStore.Commit. Commit holds an
 * exclusive lock file, rechecks the stored snapshot id, writes a flushed pending file and swaps it
 * in.
 */
namespace Jallavan.M2;
using System.Text.Json; using Jallavan.Application;using Jallavan.M1Qa;using Jallavan.M2Correction;
/// <summary>Atomic-publication-only cache.</summary>
public sealed class CatalogueStore
{
private readonly string root;public string StatePath=>Path.Combine(root,"catalogue-state.json");
/// <summary>
/// The root must equal the candidate root or sit below it, and the appended separator stops a
/// sibling such as "C:\cx" from matching "C:\c".
/// </summary>
public CatalogueStore(string root){this.root=Path.GetFullPath(root);var app=Path.GetFullPath(CandidatePaths.Root);if(this.root!=app&&!this.root.StartsWith(app+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("CANDIDATE_ROOT_ONLY");CheckPaths();}
private void CheckPaths(){
// Walks from the root up through every ancestor, and only directories that exist are checked for
// reparse points.
for(var d=new DirectoryInfo(root);d is not null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("REPARSE_ROOT_REFUSED");
// Only the state file and the lock file are checked here, not pending temporaries.
foreach(var p in new[]{Path.Combine(root,"catalogue-state.json"),Path.Combine(root,"catalogue.lock")})if(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("REPARSE_FILE_REFUSED");}
/// <summary>
/// A missing state file yields null, which callers treat as no accepted catalogue. The
/// 73400320-byte cap matches the one Commit enforces, so any committed file can be read back, and a
/// JSON null body becomes CORRUPT_STATE.
/// </summary>
public CatalogueState? Read(){CheckPaths();if(!File.Exists(StatePath))return null;if(new FileInfo(StatePath).Length>73400320L)throw new InvalidDataException("STATE_TOO_LARGE");using var file=File.OpenRead(StatePath);return JsonSerializer.Deserialize<CatalogueState>(file,CacheJson)??throw new InvalidDataException("CORRUPT_STATE");}
 /// <summary>Projection reads never fall back to the legacy full-product cache.</summary>
 public List<DorleNix.Product> ReadProducts(){var state=Read();if(state is null)throw new InvalidOperationException("NO_ACCEPTED_CATALOGUE_NO_LEGACY_FALLBACK");CatalogueDigest.Scope(state.Header.Scope);return ProjectionAcceptance.Validate(state,state.Header.Scope,DateTimeOffset.UtcNow).Select(p=>p.CatalogueProduct).ToList();}
/// <summary>
/// A Payload with no surrounding whitespace is written as raw JSON, and otherwise as a JSON string.
/// On read, a string comes back as its text and anything else as its raw JSON, so both forms give
/// the same Payload.
/// </summary>
private sealed class CacheRowConverter:System.Text.Json.Serialization.JsonConverter<Row>{public override Row Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options){using var doc=JsonDocument.ParseValue(ref reader);var r=doc.RootElement;var p=r.GetProperty("Payload");return new(r.GetProperty("Kind").GetString()!,r.GetProperty("Id").GetGuid(),r.GetProperty("Version").GetInt64(),p.ValueKind==JsonValueKind.String?p.GetString()!:p.GetRawText());}public override void Write(Utf8JsonWriter writer,Row row,JsonSerializerOptions options){writer.WriteStartObject();writer.WriteString("Kind",row.Kind);writer.WriteString("Id",row.Id);writer.WriteNumber("Version",row.Version);writer.WritePropertyName("Payload");if(row.Payload.AsSpan().Trim().Length==row.Payload.Length)writer.WriteRawValue(row.Payload);else writer.WriteStringValue(row.Payload);writer.WriteEndObject();}}
/// <summary>
/// Read and Commit share these options so that rows round-trip through the converter.
/// </summary>
private static readonly JsonSerializerOptions CacheJson=new(){Converters={new CacheRowConverter()}};
/// <summary>Single atomic write point with cross-instance exclusive lock.</summary>
 public void Commit(CatalogueState state,string? expectedPrior,Action<string>? fault=null)
{CheckPaths();Directory.CreateDirectory(root);CheckPaths();using var xLock=new FileStream(Path.Combine(root,"catalogue.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
 // Because FileShare.None holds the lock, the read, compare and replace run exclusively against
 // other users of the same root. A null expectedPrior demands that no state exists yet.
 var current=Read();if(current?.Header.SnapshotId!=expectedPrior)throw new InvalidOperationException("CONCURRENT_PUBLICATION_CONFLICT");if(current is not null&&current.Header.Scope!=state.Header.Scope)throw new UnauthorizedAccessException("STORED_SCOPE_MISMATCH");
 // A unique name with CreateNew never overwrites another writer's file, and Flush(true) pushes the
 // bytes to disk before publication.
 var temporary=Path.Combine(root,"state-"+Guid.NewGuid().ToString("N")+".pending");var bytes=JsonSerializer.SerializeToUtf8Bytes(state,CacheJson);if(bytes.Length>73400320)throw new InvalidDataException("STATE_TOO_LARGE");using(var f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}
 // The fault hook lets callers interrupt at both crash points. Replace is used when a state file
 // exists and Move when it doesn't.
 if(fault is not null)fault("AFTER_FLUSH_BEFORE_PUBLICATION");CheckPaths();if(File.Exists(StatePath))File.Replace(temporary,StatePath,null);else File.Move(temporary,StatePath);if(fault is not null)fault("AFTER_PUBLICATION");}
}
public sealed class CatalogueClient(ICatalogueTransport transport,CatalogueStore store,Admission admission,Func<DateTimeOffset> now)
{
public async Task Bootstrap(CancellationToken ct=default,Action<string>? fault=null)
{admission.Check(now());var prior=store.Read();if(prior is not null&&prior.Header.Scope!=admission.Expected)throw new UnauthorizedAccessException("LOCAL_SCOPE_MISMATCH");
// The count must lie in 0 to 200000, and the contract must be exactly catalogue-projection-v2.
var h=await transport.Begin(admission.Expected,ct);if(h.Scope!=admission.Expected||h.Contract!="catalogue-projection-v2"||h.Count is<0 or>200000)throw new InvalidDataException("HEADER_SCOPE_OR_COUNT");
var asm=new SnapshotAssembler(h,now);int offset=0;int pages=0;
// Admission and cancellation are rechecked before every page, and the offset follows NextOffset
// until it is null. The loop allows at most 200001 reads before PAGE_LIMIT.
while(pages<=200000){admission.Check(now());ct.ThrowIfCancellationRequested();var page=await transport.Read(admission.Expected,h.SnapshotId,offset,ct);asm.Add(page);if(page.NextOffset is null){var next=new CatalogueState(h,asm.Finish().ToArray());Accept(next,prior,ct,fault);return;}offset= page.NextOffset.Value;pages++;}
throw new InvalidDataException("PAGE_LIMIT");}
/// <summary>
/// Two products with equal versions are compared only on these serialized fields.
/// </summary>
private static string Core(ProductEditorSnapshot p)=>JsonSerializer.Serialize(new{p.ProductId,p.Name,p.Amount,p.Unit,p.SellingPriceBrutto,p.AgeRestricted,p.DrsApplicable,p.DrsConfigurationId,p.DrsQuantityPerMerchandiseUnit,p.TaxClassId});
private void Accept(CatalogueState next,CatalogueState? prior,CancellationToken ct,Action<string>? fault)
{
// The prior is validated as of two minutes before its own expiry instead of now. Any crosswalk
// finding rejects the snapshot. Rows new to the snapshot are not compared, while a matched row may
// not drop its version or keep its version with a different payload, and the same rule applies to
// the embedded product. Duplicate Ids in the prior make ToDictionary throw.
admission.Check(now());ct.ThrowIfCancellationRequested();ProjectionAcceptance.Validate(next,admission.Expected,now());if(prior is not null)
{var previousProjections=ProjectionAcceptance.Validate(prior,admission.Expected,prior.Header.ExpiresAt.AddMinutes(-2));var nextProjections=ProjectionAcceptance.Validate(next,admission.Expected,now());var identityResult=LegacyIdentityCrosswalk.Validate(new Scope(admission.Expected.TenantId,admission.Expected.StoreId,now(),TimeSpan.FromMinutes(10),"HUF"),nextProjections.Select(p=>p.Identity).ToArray(),previousProjections.Select(p=>p.Identity).ToArray());if(identityResult.Count!=0)throw new InvalidDataException("RETAINED_CROSSWALK_CONFLICT");var old=prior.Rows.ToDictionary(r=>r.Id);foreach(var row in next.Rows)if(old.TryGetValue(row.Id,out var existing)){if(row.Version<existing.Version||(row.Version==existing.Version&&row.Payload!=existing.Payload))throw new InvalidDataException("VERSION_REPLAY_CONFLICT");using var oldInput=JsonDocument.Parse(existing.Payload);using var newInput=JsonDocument.Parse(row.Payload);var oldProduct=JsonSerializer.Deserialize<Input>(oldInput.RootElement.GetProperty("ProjectionInput"))!.Product;var newProduct=JsonSerializer.Deserialize<Input>(newInput.RootElement.GetProperty("ProjectionInput"))!.Product;if(newProduct.Version<oldProduct.Version||(newProduct.Version==oldProduct.Version&&Core(oldProduct)!=Core(newProduct)))throw new InvalidDataException("CANONICAL_PRODUCT_VERSION_CONFLICT");}}
 // The prior snapshot id becomes the expected prior, so a publication made in between is refused
 // as a conflict.
 store.Commit(next,prior?.Header.SnapshotId,fault);
}
/// <summary>
/// The delta is requested from the stored snapshot id, and the new header is delta.To.
/// </summary>
public async Task Refresh(CancellationToken ct=default,Action<string>? fault=null){admission.Check(now());var prior=store.Read()?? throw new InvalidOperationException("BOOTSTRAP_REQUIRED");var delta=await transport.Refresh(admission.Expected,prior.Header.SnapshotId,ct);var rows=SnapshotAssembler.Apply(prior.Rows,admission.Expected,prior.Header.SnapshotId,delta,now());Accept(new CatalogueState(delta.To,rows.ToArray()),prior,ct,fault);}
}
