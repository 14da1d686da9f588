/*
 * Decides whether this machine already holds a usable activation and manages the per-install id
 * under a per-release data folder. A binding counts as usable only if the file parses and matches
 * the current release and authority. Its credential secret must also be non-empty, and its device
 * key and offline key must be readable.
 */
namespace Jallavan.Pos.Desktop;
/// <summary>Verifies both file structure and live Windows protection before granting runtime access.</summary>
public static class DeviceFirstRunState{public static string DataRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"JALLAVAN","POS",PosReleaseIdentity.Current.Namespace);public static string BindingPath=>Path.Combine(DataRoot,"device-binding.json");public static string InstallationIdPath=>Path.Combine(DataRoot,"installation-id");public static bool HasUsableBinding()=>HasUsableBinding(BindingPath,PosReleaseIdentity.Current,new WindowsDeviceKeyStore(PosReleaseIdentity.Current),new WindowsDeviceCredentialStore(PosReleaseIdentity.Current),new WindowsOfflineDataKeyStore());
 /// <summary>
 /// Any exception from the file, credential or key checks is written to the local audit and
 /// reported as false. A corrupt or unreadable binding therefore sends the caller back to
 /// activation instead of crashing.
 /// </summary>
 public static bool HasUsableBinding(string bindingPath,PosReleaseIdentity release,IWindowsDeviceKeyStore keys,IDeviceCredentialStore credentials,WindowsOfflineDataKeyStore offlineKeys)
 {try{if(!File.Exists(bindingPath))return false;var json=File.ReadAllText(bindingPath);var binding=System.Text.Json.JsonSerializer.Deserialize<LocalDeviceActivationBinding>(json);if(binding is null||!string.Equals(binding.Channel,release.Namespace,StringComparison.OrdinalIgnoreCase)||binding.CentralAuthority!=PosOperationalPaths.AuthorityHost(release)||binding.DeviceId==Guid.Empty)return false;var secret=credentials.Read(binding.CredentialId);if(secret is null||secret.Length==0)return false;keys.Read(binding.KeyName);System.Security.Cryptography.CryptographicOperations.ZeroMemory(offlineKeys.GetOrCreate(binding.DeviceId));return true;}catch(Exception exception){ActivationLocalAudit.Write("binding-validation",DeviceFirstRunWindow.SafeCode(exception));return false;}}
 /// <summary>
 /// CreateNew with write-through means the id is created only once and flushed to disk before it is
 /// returned; later calls read and trim the stored value.
 /// </summary>
 public static string GetOrCreateInstallationId(){Directory.CreateDirectory(DataRoot);if(File.Exists(InstallationIdPath))return File.ReadAllText(InstallationIdPath).Trim();var value=Guid.NewGuid().ToString("D");using var stream=new FileStream(InstallationIdPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough);using var writer=new StreamWriter(stream,new System.Text.UTF8Encoding(false));writer.Write(value);writer.Flush();stream.Flush(true);return value;}
}
