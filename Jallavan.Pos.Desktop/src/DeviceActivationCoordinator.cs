/*
 * Runs device activation against a remote endpoint and leaves the results on this machine.
 * PreviewAsync sends the activation code for a check only. ActivateAsync runs a begin/complete
 * challenge in which the local device key signs the server's payload. It then stores the returned
 * credential, provisions the offline data key and writes the binding file. A ".pending" file
 * beside the binding path keeps one operation id across interrupted attempts, so a retry with the
 * same inputs resumes the same operation.
 */
using System.Security.Cryptography; using System.Net.Http.Json; using System.Text.Json; using System.Text; using Jallavan.Application;
namespace Jallavan.Pos.Desktop;
/// <summary>Activates the device, binds it locally, stores its credential and provisions its offline data key.</summary>
public sealed class DeviceActivationCoordinator{readonly IWindowsDeviceKeyStore keys;readonly IDeviceCredentialStore credentials;readonly WindowsOfflineDataKeyStore offlineKeys;readonly PosReleaseIdentity release;readonly Func<HttpClient>? createClient;static readonly JsonSerializerOptions Json=new(){WriteIndented=true,PropertyNameCaseInsensitive=true};public DeviceActivationCoordinator(IWindowsDeviceKeyStore keys,IDeviceCredentialStore credentials,WindowsOfflineDataKeyStore offlineKeys,PosReleaseIdentity release,Func<HttpClient>? createClient=null){this.keys=keys;this.credentials=credentials;this.offlineKeys=offlineKeys;this.release=release;this.createClient=createClient;}
 /// <summary>
 /// The release's tester flag picks the TESTER or LIVE channel, and the transport policy check runs
 /// before any request is sent.
 /// </summary>
 public async Task<DeviceActivationPreviewResult> PreviewAsync(Uri transportEndpoint,string authorityHost,string activationCode,CancellationToken ct=default){DeviceActivationTransportPolicy.RequireAllowed(release,transportEndpoint,authorityHost);var channel=release.IsTester?Jallavan.Domain.DeviceReleaseChannel.TESTER:Jallavan.Domain.DeviceReleaseChannel.LIVE;using var client=createClient?.Invoke()??new HttpClient();client.BaseAddress=transportEndpoint;client.Timeout=TimeSpan.FromSeconds(15);return await Required<DeviceActivationPreviewResult>(await client.PostAsJsonAsync("/api/v1/device-activation/preview",new PreviewDeviceActivationCommand(channel,authorityHost,activationCode),ct),ct);}
 /// <summary>
 /// A pending file left by an earlier attempt is reused only when the code hash, key name,
 /// installation id, label, channel and authority all match. Its OperationId is then sent again in
 /// both requests. An existing device key is reused, and one is created only when Read reports it
 /// missing.
 /// </summary>
 public async Task<LocalDeviceActivationBinding> ActivateAsync(Uri transportEndpoint,string authorityHost,string activationCode,string keyName,string installationId,string deviceLabel,string bindingPath,Jallavan.Domain.DeviceActivationPurpose expectedPurpose,CancellationToken ct=default){DeviceActivationTransportPolicy.RequireAllowed(release,transportEndpoint,authorityHost);if(File.Exists(bindingPath))throw new InvalidOperationException("ACTIVATION_BINDING_ALREADY_EXISTS");var channel=release.IsTester?Jallavan.Domain.DeviceReleaseChannel.TESTER:Jallavan.Domain.DeviceReleaseChannel.LIVE;var full=Path.GetFullPath(bindingPath);var pendingPath=full+".pending";var codeHash=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(activationCode)));PendingDeviceActivation pending;if(File.Exists(pendingPath)){pending=JsonSerializer.Deserialize<PendingDeviceActivation>(await File.ReadAllTextAsync(pendingPath,ct),Json)??throw new InvalidOperationException("ACTIVATION_PENDING_STATE_INVALID");if(!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(pending.ActivationCodeSha256),Convert.FromHexString(codeHash))||pending.KeyName!=keyName||pending.InstallationId!=installationId||pending.DeviceLabel!=deviceLabel||pending.Channel!=channel.ToString()||pending.CentralAuthority!=authorityHost)throw new InvalidOperationException("ACTIVATION_PENDING_CONTEXT_MISMATCH");}else{pending=new(Guid.NewGuid(),codeHash,keyName,installationId,deviceLabel,channel.ToString(),authorityHost);await WriteAtomicallyAsync(pendingPath,pending,ct);}var material=TryRead(keyName)??keys.Create(keyName);var operation=pending.OperationId;using var client=createClient?.Invoke()??new HttpClient();client.BaseAddress=transportEndpoint;client.Timeout=TimeSpan.FromSeconds(30);var begin=await Required<DeviceActivationChallengeResult>(await client.PostAsJsonAsync("/api/v1/device-activation/begin",new BeginDeviceActivationCommand(channel,authorityHost,activationCode,installationId,deviceLabel,material.SubjectPublicKeyInfo,material.Algorithm,operation),ct),ct);
   // The error code names the other purpose: if NEW_DEVICE was expected, the code is reported as
   // being for transfer.
   if(begin.Purpose!=expectedPurpose)throw new InvalidOperationException(expectedPurpose==Jallavan.Domain.DeviceActivationPurpose.NEW_DEVICE?"ACTIVATION_CODE_IS_FOR_TRANSFER":"ACTIVATION_CODE_IS_FOR_NEW_DEVICE");
   // The signature covers the UTF-8 bytes of the server-supplied payload. The completion repeats
   // the challenge id, nonce, public key and operation id from the begin step.
   var signature=Convert.ToBase64String(keys.Sign(keyName,Encoding.UTF8.GetBytes(begin.SignaturePayload)));var completion=new CompleteDeviceActivationCommand(channel,authorityHost,activationCode,begin.ChallengeId,begin.Nonce,installationId,deviceLabel,material.SubjectPublicKeyInfo,material.Algorithm,operation,signature);var result=await Required<DeviceActivationResult>(await client.PostAsJsonAsync("/api/v1/device-activation/complete",completion,ct),ct);
   // A credential already saved under this id must equal the returned secret, compared in fixed
   // time. This lets a repeated completion pass without overwriting the stored secret.
   if(result.Purpose!=expectedPurpose)throw new InvalidOperationException("ACTIVATION_PURPOSE_MISMATCH");var existingCredential=credentials.Read(result.CredentialId);if(existingCredential is null)credentials.Save(result.CredentialId,result.CredentialSecret);else if(!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(existingCredential),Encoding.UTF8.GetBytes(result.CredentialSecret)))throw new InvalidOperationException("ACTIVATION_LOCAL_CREDENTIAL_CONFLICT");
   // Provision throws OFFLINE_KEY_ALREADY_PROVISIONED on a rerun, so the existing key is fetched
   // instead. The bytes are wiped at once because only the key's presence matters here.
   byte[] offlineKey;try{offlineKey=offlineKeys.Provision(result.DeviceId);}catch(InvalidOperationException age)when(age.Message=="OFFLINE_KEY_ALREADY_PROVISIONED"){offlineKey=offlineKeys.GetOrCreate(result.DeviceId);}CryptographicOperations.ZeroMemory(offlineKey);
// The binding is written before the pending file is deleted. If the process stops between the two,
// the pending state survives and the next attempt resumes it.
var binding=new LocalDeviceActivationBinding(result.TenantId,result.StoreId,result.TerminalId,result.DeviceId,result.CredentialId,keyName,installationId,deviceLabel,channel.ToString(),authorityHost,DateTimeOffset.UtcNow);await WriteAtomicallyAsync(full,binding,ct);File.Delete(pendingPath);return binding;}
 /// <summary>
 /// Only the not-found message maps to null; any other key-store failure propagates.
 /// </summary>
 DevicePublicKeyMaterial? TryRead(string name){try{return keys.Read(name);}catch(InvalidOperationException ex)when(ex.Message=="DEVICE_KEY_NOT_FOUND"){return null;}}
 /// <summary>
 /// The data goes to a uniquely named temp file first, and is then moved with overwrite disabled.
 /// Readers never see a half-written file, and the move throws if the target already exists.
 /// </summary>
 static async Task WriteAtomicallyAsync<T>(string path,T value,CancellationToken ct){Directory.CreateDirectory(Path.GetDirectoryName(path)??throw new InvalidOperationException("ACTIVATION_BINDING_PATH_INVALID"));var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(value,Json),Encoding.UTF8,ct);File.Move(temp,path,false);}
 static async Task<T> Required<T>(HttpResponseMessage response,CancellationToken ct){using(response){
    // A JSON error body with a non-empty Code wins, because that InvalidOperationException is not
    // caught by the JsonException handler. Otherwise the status is used, so a 409 without a
    // readable code becomes "ACTIVATION_HTTP_409".
    if(!response.IsSuccessStatusCode){try{var error=await response.Content.ReadFromJsonAsync<RemoteActivationError>(Json,ct);if(!string.IsNullOrEmpty(error?.Code))throw new InvalidOperationException(error.Code);}catch(JsonException){}throw new InvalidOperationException("ACTIVATION_HTTP_"+((int)response.StatusCode).ToString());}
    // A success response whose body deserializes to null is rejected.
    var value=await response.Content.ReadFromJsonAsync<T>(Json,ct);return value??throw new InvalidOperationException("ACTIVATION_RESPONSE_INVALID");
 }}
 /// <summary>
 /// Only Code is read from the server's error body.
 /// </summary>
 sealed record RemoteActivationError(string Code,string Message,string CorrelationId);
}
