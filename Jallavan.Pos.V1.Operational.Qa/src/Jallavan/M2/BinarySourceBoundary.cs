/*
 * Sets up an offline QA run: it fixes a per-process run directory, rejects any HTTP request,
 * checks device and operator admission against a reader scope, serves catalogue calls through a
 * JSON round trip, and turns a fetched catalogue state into accepted product projections.
 * Validation runs in a fixed order: header and digest, row shape, per-row payload, the import dry
 * run, age-restriction agreement, then the image cache under CandidatePaths.Root.
 */
using System.IO;
using System.Text.Json;
namespace Jallavan.M2;
/// <summary>
/// Allows zero or one "--resume=" argument; with one, the name is the text after its 9-character
/// prefix, otherwise a new name is built from "qa-", a UTC timestamp and a hyphen-free GUID
/// (15+1+32 = 48 characters after "qa-", inside the 10–80 range). The regex allows only letters,
/// digits and hyphens, so the name cannot add path separators or dots to the path under "qa-runs".
/// </summary>
public static class CandidatePaths{private static string Resolve(){var arg=Environment.GetCommandLineArgs().Where(x=>x.StartsWith("--resume=",StringComparison.Ordinal)).ToArray();if(arg.Length>1)throw new InvalidOperationException("QA_RESUME_ARGUMENT");string n=arg.Length==1?arg[0][9..]:"qa-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmss")+"-"+Guid.NewGuid().ToString("N");if(!System.Text.RegularExpressions.Regex.IsMatch(n,"^qa-[A-Za-z0-9-]{10,80}$"))throw new InvalidOperationException("QA_ROOT_NAME_INVALID");return Path.Combine(AppContext.BaseDirectory,"qa-runs",n);}
/// <summary>
/// Root is computed once, when the type initialises; a repeated or badly formed resume argument
/// makes that first use throw.
/// </summary>
public static readonly bool Resuming=Environment.GetCommandLineArgs().Any(x=>x.StartsWith("--resume=",StringComparison.Ordinal));public static readonly string Root=Resolve();}
/// <summary>
/// Any HttpClient built on this handler fails every request before anything is sent.
/// </summary>
public sealed class DenyNetworkHandler:System.Net.Http.HttpMessageHandler{protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage r,System.Threading.CancellationToken ct)=>throw new InvalidOperationException("OFFLINE_CANDIDATE_NETWORK_DENIED");}
public sealed record DeviceObservation(Jallavan.M2Correction.ReaderScope Scope,bool Authenticated,DateTimeOffset Expires);
public sealed record OperatorObservation(Guid Tenant,Guid Operator,bool Authenticated,bool CanReadCatalogue,DateTimeOffset Expires);
/// <summary>
/// Both observations must be authenticated, match the expected scope and expire strictly after now,
/// so an expiry equal to now is rejected; the device is checked first, so when both fail the device
/// error is the one thrown.
/// </summary>
public sealed record Admission(Jallavan.M2Correction.ReaderScope Expected,DeviceObservation Device,OperatorObservation Operator){public void Check(DateTimeOffset now){Jallavan.M2Correction.CatalogueDigest.Scope(Expected);if(!Device.Authenticated||Device.Scope!=Expected||Device.Expires<=now)throw new UnauthorizedAccessException("DEVICE_SCOPE_AUTH_REQUIRED");if(!Operator.Authenticated||!Operator.CanReadCatalogue||Operator.Tenant!=Expected.TenantId||Operator.Operator!=Expected.OperatorId||Operator.Expires<=now)throw new UnauthorizedAccessException("OPERATOR_SCOPE_AUTH_REQUIRED");}}
/// <summary>
/// With the default page size of 1, each Read returns at most one row, so callers must page through
/// offsets.
/// </summary>
public sealed class MockCentralTransport:ICatalogueTransport{Jallavan.M2Correction.StableCatalogue catalogue;int pageSize;public MockCentralTransport(Jallavan.M2Correction.StableCatalogue server,int pageSize=1){catalogue=server;this.pageSize=pageSize;}
 /// <summary>
 /// Serialising and then deserialising makes results carry only what System.Text.Json can
 /// represent, as over a real wire; a null result throws WIRE_JSON_INVALID.
 /// </summary>
 static T Wire<T>(T value)=>System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))??throw new InvalidDataException("WIRE_JSON_INVALID");
 public async Task<Jallavan.M2Correction.SnapshotHeader> Begin(Jallavan.M2Correction.ReaderScope s,CancellationToken ct){var header=await catalogue.BeginAsync(s,ct);return Wire(header);}
 /// <summary>
 /// Cancellation is only checked before the synchronous read; once the read starts it cannot be
 /// cancelled.
 /// </summary>
 public Task<Jallavan.M2Correction.Page> Read(Jallavan.M2Correction.ReaderScope s,string id,int offset,CancellationToken ct){ct.ThrowIfCancellationRequested();return Task.FromResult(Wire(catalogue.Read(s,id,offset,pageSize)));}
 public async Task<Jallavan.M2Correction.Delta> Refresh(Jallavan.M2Correction.ReaderScope s,string id,CancellationToken ct){var result=await catalogue.RefreshAsync(s,id,ct);return Wire(result);}}
public sealed record CatalogueState(Jallavan.M2Correction.SnapshotHeader Header,Jallavan.M2Correction.Row[] Rows);
public static class ProjectionAcceptance{internal static Jallavan.M1Qa.Input ReadInput(System.Text.Json.JsonElement payload)=>payload.GetProperty("ProjectionInput").Deserialize<Jallavan.M1Qa.Input>()??throw new InvalidDataException("PROJECTION_REQUIRED");
public static List<Jallavan.M1Qa.Projection> Validate(CatalogueState state,Jallavan.M2Correction.ReaderScope scope,DateTimeOffset now){
 // Rejects the whole state unless the scope, contract name, row count and digest of the rows all
 // match the header.
 if(state.Header.Scope!=scope||state.Header.Contract!="catalogue-projection-v2"||state.Rows.Length!=state.Header.Count||Jallavan.M2Correction.CatalogueDigest.Hash(state.Rows)!=state.Header.Digest)throw new InvalidDataException("STATE_SCOPE_DIGEST_MISMATCH");
 if(state.Rows.Any(r=>r.Kind!="PRODUCT"||r.Id==Guid.Empty||r.Version<=0))throw new InvalidDataException("FULL_PROJECTION_PRODUCT_REQUIRED");
 // Each payload's tenant is checked before its projection input is read; the payload's revision
 // must equal the row version, and its canonical version must equal the input product's version.
 var inputs=state.Rows.Select(r=>{using var json=System.Text.Json.JsonDocument.Parse(r.Payload);var tenant=json.RootElement.GetProperty("TenantId");if(tenant.GetGuid()!=scope.TenantId)throw new UnauthorizedAccessException("PRODUCT_TENANT_MISMATCH");var input=ReadInput(json.RootElement);if(json.RootElement.GetProperty("ProjectionSchema").GetString()!="legacy-product-projection-v1"||json.RootElement.GetProperty("ProjectionRevision").GetInt64()!=r.Version||json.RootElement.GetProperty("CanonicalProductVersion").GetInt64()!=input.Product.Version||input.Identity.ProductId!=r.Id||input.Product.Version<=0)throw new InvalidDataException("ROW_PROJECTION_OR_PRODUCT_VERSION_MISMATCH");return input;}).ToArray();
 // An empty catalogue returns an empty list without running the dry run.
 if(inputs.Length==0)return new();
 var result=Jallavan.M1Qa.DaldeRioTenantImportDryRun.Run(new Jallavan.M1Qa.Scope(scope.TenantId,scope.StoreId,now,TimeSpan.FromMinutes(10),"HUF"),inputs,Array.Empty<Jallavan.M1Qa.IdentityLink>());
 if(result.Status!="QA_READY")throw new InvalidDataException("COMMERCIAL_AUTHORITY_OR_MAPPING_REJECTED:"+string.Join(',',result.Issues.Select(i=>i.Code)));
 // Each accepted product's derived adult flag must equal the flag from the projection.
 foreach(var acceptedProjection in result.Products)if(DorleNix.ProductDisplayRules.IsAdult(acceptedProjection.CatalogueProduct)!=acceptedProjection.AgeRestricted)throw new InvalidDataException("LEGACY_AGE_RESTRICTION_NOT_REPRESENTABLE");
 // A referenced image needs a 64-hex-digit hash and the path "images/" plus the lowercase hash; a
 // cached file is used only if neither it nor its folder is a reparse point, it is at most
 // 16,777,216 bytes, and its SHA-256 matches. The path then becomes the local file; a missing file
 // leaves it empty.
 foreach(var projection in result.Products){var product=projection.CatalogueProduct;if(projection.CanonicalImageReference is not null){if(product.ImageHash.Length!=64||!product.ImageHash.All(Uri.IsHexDigit)||product.ImagePath!="images/"+product.ImageHash.ToLowerInvariant())throw new InvalidDataException("IMAGE_CACHE_SCOPE_INVALID");var imageDir=Path.Combine(CandidatePaths.Root,"images");var path=Path.Combine(imageDir,product.ImageHash.ToLowerInvariant());if(Directory.Exists(imageDir))if((File.GetAttributes(imageDir)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("IMAGE_CACHE_REPARSE");if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("IMAGE_FILE_REPARSE");using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length>16_777_216||Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant()!=product.ImageHash.ToLowerInvariant())throw new InvalidDataException("IMAGE_CACHE_DIGEST_MISMATCH");product.ImagePath=path;}else product.ImagePath="";}else if(!string.IsNullOrEmpty(product.ImagePath)||!string.IsNullOrEmpty(product.ImageHash))throw new InvalidDataException("ABSENT_IMAGE_CACHE_PATH");}
 return result.Products.ToList();}}
