/*
 * Publishes a tester-channel software release. It first checks the release descriptor and each
 * artifact against its local source file. Then, inside one transaction holding a per-release
 * advisory lock, it stores each artifact file and inserts any release and artifact rows not
 * already present. Republishing succeeds only when the stored metadata and artifact details match
 * exactly; any difference throws. The first overload wraps a single installer in a publication and
 * delegates to the second.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class TesterSoftwareReleasePublisher(ITenantDbContextFactory factory)
{
  public Task PublishAsync(PosSoftwareRelease r, string source, string storage, CancellationToken ct = default)
  {
    // The artifact URL must equal the fixed test endpoint with the release id in hyphenated D
    // format.
    if (r.ArtifactRole!=SoftwareArtifactRole.INSTALLER||r.ArtifactUrl!=$"https://api.test.example/api/v1/updates/artifacts/{r.ReleaseId:D}")throw new ArgumentException("TESTER_ARTIFACT_AUTHORITY_INVALID");
    var metadata=new SoftwareReleaseMetadata(r.ReleaseId,r.Product,r.Version,r.Channel,r.Architecture,r.Notes,r.MinimumLocalSchema,r.MaximumLocalSchema,r.MinimumVersion,r.ApiVersion,r.ProtocolVersion,r.PublishedAtUtc);
    // A null artifact id falls back to the release id, and the content type is always
    // application/zip.
    var artifact=new SoftwareArtifactDescriptor(r.ArtifactId??r.ReleaseId,r.ArtifactRole,r.FileName,"application/zip",r.Bytes,r.Sha256,r.SigningStatus,r.SignatureThumbprint);
    return PublishAsync(new SoftwareReleasePublication(metadata,[artifact]),new Dictionary<Guid,string>{[artifact.ArtifactId]=source},storage,ct);
  }
  public async Task PublishAsync(SoftwareReleasePublication publication,IReadOnlyDictionary<Guid,string> sources,string storage,CancellationToken ct=default)
  {
    // Nothing is validated or written unless this process runs with the TESTER channel variable.
    if(Environment.GetEnvironmentVariable("JALLAVAN_RELEASE_CHANNEL")!="TESTER")throw new InvalidOperationException("TESTER_PUBLICATION_AUTHORITY_REQUIRED");
    // The parse calls serve only as format checks; their results are discarded.
    var r=publication.Release;SoftwareVersion.Parse(r.Version);SoftwareVersion.Parse(r.MinimumVersion);
    // A publication needs one or two artifacts, each with a distinct role and id, so two INSTALLER
    // artifacts are rejected.
    if(r.ReleaseId==Guid.Empty||r.Product!="JALLAVAN POS TESTER"||r.Channel!=SoftwareChannel.TESTER||r.Architecture!="win-x64"||r.MinimumLocalSchema!=1||r.MaximumLocalSchema!=1||r.ApiVersion!="v1"||r.ProtocolVersion!="1"||r.PublishedAtUtc.Offset!=TimeSpan.Zero||r.Notes.Length>4000||publication.Artifacts.Count is<1 or>2||publication.Artifacts.Select(x=>x.Role).Distinct().Count()!=publication.Artifacts.Count||publication.Artifacts.Select(x=>x.ArtifactId).Distinct().Count()!=publication.Artifacts.Count)throw new ArgumentException("TESTER_RELEASE_DESCRIPTOR_INVALID");
    // Every source file is verified before any transaction opens.
    foreach(var artifact in publication.Artifacts){ReleaseArtifactStorage.Validate(artifact);if(!sources.TryGetValue(artifact.ArtifactId,out var source)||!Path.IsPathFullyQualified(source))throw new ArgumentException("RELEASE_SOURCE_PATH_INVALID");ReleaseArtifactStorage.Verify(source,artifact);}
    await using var db=factory.Create(Guid.Empty);await using var tx=await db.Database.BeginTransactionAsync(ct);
    // The transaction-scoped lock, keyed on a hash of product, version and channel, serializes
    // concurrent publishes of the same release until commit or rollback.
    await db.Database.ExecuteSqlInterpolatedAsync(FormattableStringFactory.Create("SELECT pg_advisory_xact_lock(hashtextextended({0},72))",r.Product+r.Version+r.Channel),ct);
    // Matching by id or by natural key catches both a reused id and a reused version.
    var existing=await db.SoftwareReleases.SingleOrDefaultAsync(x=>x.Id==r.ReleaseId||x.Product==r.Product&&x.Version==r.Version&&x.Channel==r.Channel.ToString(),ct);
    // Record equality compares the stored descriptor, after deserializing it, with the incoming
    // one field by field.
    if(existing!=null&&(existing.Id!=r.ReleaseId||JsonSerializer.Deserialize<SoftwareReleaseMetadata>(existing.DescriptorJson,Json)!=r))throw new InvalidOperationException("RELEASE_IMMUTABLE_METADATA_MISMATCH");
    var rows=await db.SoftwareReleaseArtifacts.Where(x=>x.ReleaseId==r.ReleaseId).ToListAsync(ct);
    foreach(var artifact in publication.Artifacts)
    {
      var prior=rows.SingleOrDefault(x=>x.Role==artifact.Role.ToString());
      // A prior artifact in the same role must match every field and still be AVAILABLE.
      if(prior!=null&&(prior.Id!=artifact.ArtifactId||prior.FileName!=artifact.FileName||prior.ContentType!=artifact.ContentType||prior.Bytes!=artifact.Bytes||prior.Sha256!=artifact.Sha256||prior.SigningStatus!=artifact.SigningStatus||prior.SignatureThumbprint!=artifact.SignatureThumbprint||prior.Status!="AVAILABLE"))throw new InvalidOperationException("RELEASE_IMMUTABLE_ARTIFACT_MISMATCH");
      // Reusing the prior storage key makes a repeat publish write to the same location.
      var key=prior?.StorageKey??ReleaseArtifactStorage.Key(r.ReleaseId,artifact);
      await ReleaseArtifactStorage.StoreAsync(storage,key,sources[artifact.ArtifactId],artifact,ct);
      if(prior==null)db.Add(new SoftwareReleaseArtifact{Id=artifact.ArtifactId,ReleaseId=r.ReleaseId,Role=artifact.Role.ToString(),FileName=artifact.FileName,ContentType=artifact.ContentType,Bytes=artifact.Bytes,Sha256=artifact.Sha256,SigningStatus=artifact.SigningStatus,SignatureThumbprint=artifact.SignatureThumbprint,StorageKey=key,PublishedAtUtc=r.PublishedAtUtc});
    }
    if(existing==null)db.Add(new SoftwareRelease{Id=r.ReleaseId,Product=r.Product,Version=r.Version,Channel=r.Channel.ToString(),DescriptorJson=JsonSerializer.Serialize(r,Json),PublishedAtUtc=r.PublishedAtUtc});
    // New rows become visible only when the transaction commits.
    await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
  }
  /// <summary>
  /// The same Web options serialize and deserialize descriptors, so the equality check compares
  /// like with like.
  /// </summary>
  static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
}
