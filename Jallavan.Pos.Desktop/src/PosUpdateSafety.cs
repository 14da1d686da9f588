/*
 * Gates and stages a tester POS update in a fixed order. BlockedReason decides whether the
 * terminal may update now, Validate checks the release description, DownloadAsync streams the
 * artifact into the staging folder under size and SHA-256 checks, and ExtractVerified rehashes
 * that archive, unpacks it into a fresh package directory and verifies its manifest. Temporary
 * files and folders get GUID names, so separate runs never share a path. Each failure throws
 * InvalidOperationException carrying a code string.
 */
using Jallavan.Application;
using System.IO.Compression; using System.Security.Cryptography;
namespace Jallavan.Pos.Desktop;
public sealed record UpdateSafetyEvidence(bool PaymentActive,bool CommitActive,bool LocalWriteActive,bool IntegrityPass,bool IdentityReadable,bool UpdaterActive,long FreeBytes,long RequiredBytes,bool CartEmpty);
/// <summary>
/// Checks run in a fixed priority and only the first failure is reported. For example, an active
/// payment with too little disk space returns ACTIVE_PAYMENT. A null result means the update may
/// proceed.
/// </summary>
public static class PosUpdateSafety{public static string? BlockedReason(UpdateSafetyEvidence e)=>e.PaymentActive?"ACTIVE_PAYMENT":e.CommitActive?"TRANSACTION_COMMIT":e.LocalWriteActive?"LOCAL_WRITE_ACTIVE":!e.CartEmpty?"UNFINISHED_CART":!e.IntegrityPass?"LOCAL_INTEGRITY":!e.IdentityReadable?"IDENTITY_UNREADABLE":e.UpdaterActive?"UPDATE_ALREADY_RUNNING":e.FreeBytes<e.RequiredBytes?"INSUFFICIENT_SPACE":null;}
public static class PosUpdateArtifactPolicy{public static void Validate(PosSoftwareRelease r,string current,int schema){if(r.ArtifactRole!=SoftwareArtifactRole.UPDATE_PAYLOAD||!r.FileName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("UPDATE_ARTIFACT_ROLE_INVALID");
if(r.ReleaseId==Guid.Empty||r.Channel!=SoftwareChannel.TESTER||r.Product!="JALLAVAN POS TESTER"||r.Architecture!="win-x64")throw new InvalidOperationException("UPDATE_PRODUCT_CHANNEL_ARCHITECTURE_MISMATCH");
// The declared size must be between 1 byte and 2147483648 bytes (2 GiB), and the hash must be
// exactly 64 hex characters.
if(r.Bytes is <=0 or >2147483648L||r.Sha256.Length!=64||r.Sha256.Any(c=>!char.IsAsciiHexDigit(c)))throw new InvalidOperationException("UPDATE_ARTIFACT_INVALID");
// The constructor throws UriFormatException for a relative or malformed URL. The path must name
// this release's id in hyphenated D format, which ties the download to the release being
// validated.
var u=new Uri(r.ArtifactUrl,UriKind.Absolute);if(u.Scheme!=Uri.UriSchemeHttps||u.Host!=PosChannelGuards.TesterCentralHost||!u.IsDefaultPort||u.UserInfo.Length!=0||u.Query.Length!=0||u.Fragment.Length!=0||u.AbsolutePath!=$"/api/v1/updates/artifacts/{r.ReleaseId:D}")throw new InvalidOperationException("UPDATE_DOWNLOAD_AUTHORITY_INVALID");
if(r.ApiVersion!="v1"||r.ProtocolVersion!="1"||schema<r.MinimumLocalSchema||schema>r.MaximumLocalSchema)throw new InvalidOperationException("UPDATE_COMPATIBILITY_INVALID");
// The update must be strictly newer, so reinstalling the current version is rejected. For example,
// 1.4.0 over 1.4.0 fails here.
if(SoftwareVersion.Parse(r.Version).CompareTo(SoftwareVersion.Parse(current))<=0)throw new InvalidOperationException("UPDATE_DOWNGRADE_OR_REPLAY_REJECTED");
if(SoftwareVersion.Parse(current).CompareTo(SoftwareVersion.Parse(r.MinimumVersion))<0)throw new InvalidOperationException("UPDATE_MINIMUM_VERSION_REQUIRED");
// Only unsigned tester releases with no thumbprint pass this check.
if(r.SigningStatus!="UNSIGNED_TESTER"||r.SignatureThumbprint is not null)throw new InvalidOperationException("UPDATE_SIGNATURE_VERIFIER_UNAVAILABLE");}}
public static class PosUpdateDownloader{
/// <summary>
/// Headers are read before the body, so a redirect or a wrong Content-Length is rejected before any
/// bytes are written. The running count aborts an oversized stream early. Progress stays capped at
/// 99 until the hash passes, so 50,000 of 200,000 bytes reports 25.
/// </summary>
public static async Task<string> DownloadAsync(HttpClient client,PosSoftwareRelease release,string staging,CancellationToken ct=default,IProgress<double>? progress=null){Directory.CreateDirectory(staging);var target=Path.Combine(staging,release.ReleaseId.ToString("N")+".zip");var partial=target+"."+Guid.NewGuid().ToString("N")+".partial";try{using var response=await client.GetAsync(release.ArtifactUrl,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();if(response.RequestMessage?.RequestUri!=new Uri(release.ArtifactUrl))throw new InvalidOperationException("UPDATE_REDIRECT_REJECTED");if(response.Content.Headers.ContentLength is long length&&length!=release.Bytes)throw new InvalidOperationException("UPDATE_DOWNLOAD_SIZE_MISMATCH");await using(var source=await response.Content.ReadAsStreamAsync(ct)){await using var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous);var buffer=new byte[65536];long bytes=0;int n;while((n=await source.ReadAsync(buffer,ct))>0){bytes=checked(bytes+n);if(bytes>release.Bytes)throw new InvalidOperationException("UPDATE_DOWNLOAD_SIZE_MISMATCH");await output.WriteAsync(buffer.AsMemory(0,n),ct);progress?.Report(Math.Min(99,bytes*100d/release.Bytes));}
// The hash is computed from the file on disk, not from the bytes as they arrive. After a
// successful move the partial file is gone, so the finally block only cleans up after a failure.
if(bytes!=release.Bytes)throw new InvalidOperationException("UPDATE_DOWNLOAD_INCOMPLETE");await output.FlushAsync(ct);}using(var read=File.OpenRead(partial)){if(Convert.ToHexStringLower(await SHA256.HashDataAsync(read,ct))!=release.Sha256)throw new InvalidOperationException("UPDATE_HASH_MISMATCH");}File.Move(partial,target,true);progress?.Report(100);return target;}
finally{if(File.Exists(partial))File.Delete(partial);}}
/// <summary>
/// The archive is hashed again because it may have changed since download. Each entry is rejected
/// if it is empty, rooted, contains "..", is a case-insensitive duplicate or is a Unix symlink
/// (mode 0xA000). The running size of the declared entries is capped at 4 GiB, and every
/// destination must stay inside the new package directory.
/// </summary>
public static string ExtractVerified(string archive,PosSoftwareRelease release,string staging){using(var z=File.OpenRead(archive))if(z.Length!=release.Bytes||Convert.ToHexStringLower(SHA256.HashData(z))!=release.Sha256)throw new InvalidOperationException("UPDATE_HASH_MISMATCH");var directory=Path.Combine(staging,"package-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);try{using var zip=ZipFile.OpenRead(archive);long total=0;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){var name=entry.FullName.Replace('\\','/');if(string.IsNullOrEmpty(name)||Path.IsPathRooted(name)||name.Split('/').Any(x=>x=="..")||!names.Add(name)||(entry.ExternalAttributes>>16&0xf000)==0xa000)throw new InvalidOperationException("UPDATE_ARCHIVE_PATH_INVALID");total=checked(total+entry.Length);if(total>4294967296)throw new InvalidOperationException("UPDATE_ARCHIVE_TOO_LARGE");var destination=Path.GetFullPath(Path.Combine(directory,name));if(!destination.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("UPDATE_ARCHIVE_PATH_INVALID");if(name.EndsWith('/')){Directory.CreateDirectory(destination);continue;}Directory.CreateDirectory(Path.GetDirectoryName(destination)!);entry.ExtractToFile(destination,false);}
// The unpacked package must verify as a Tester release whose manifest version equals the release
// version. Any failure deletes the whole package directory and rethrows the exception.
var lifecycle=new PosReleaseLifecycle(null);var package=lifecycle.VerifyPackage(directory,PosReleaseIdentity.Parse("Tester"));if(package.Version!=release.Version)throw new InvalidOperationException("UPDATE_MANIFEST_VERSION_MISMATCH");return directory;}catch{if(Directory.Exists(directory))Directory.Delete(directory,true);throw;}}}
public sealed record ManagedUpdatePlan(Guid OperationId,int ParentPid,string PriorPackage,string CandidatePackage,string BindingPath,string BindingSha256,PosSoftwareRelease Release);
/// <summary>
/// A journal entry records a plan together with a state string, an optional error code and a
/// timestamp.
/// </summary>
public sealed record ManagedUpdateJournal(ManagedUpdatePlan Plan,string State,string? ErrorCode,DateTimeOffset AtUtc);
