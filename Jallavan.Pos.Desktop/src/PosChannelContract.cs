/*
 * Works out which release channel (Live or Tester) this build belongs to and derives each
 * channel-specific name from it: storage folders, central host, credential and offline-key
 * targets, the mutex name and temp-file prefixes. The channel comes from assembly metadata and is
 * parsed into a PosReleaseIdentity. That identity is then passed to the path and guard helpers,
 * which branch only on IsTester, so the two channels get distinct names.
 */
using System.Reflection;
using System.Security.Cryptography;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop;

public sealed record PosReleaseIdentity(
    PosReleaseChannel Channel,
    string ProductName,
    string Namespace)
{
    public bool IsTester => Channel == PosReleaseChannel.Tester;
    /// <summary>
    /// Each access re-reads the assembly attribute. A missing key throws RELEASE_CHANNEL_MISSING,
    /// and SingleOrDefault also throws if the key appears more than once.
    /// </summary>
    public static PosReleaseIdentity Current
    {
        get
        {
            var value = typeof(PosReleaseIdentity).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                .SingleOrDefault(x => x.Key == "JallavanReleaseChannel")?.Value;
            return value is null ? throw new InvalidOperationException("RELEASE_CHANNEL_MISSING") : Parse(value);
        }
    }
    /// <summary>
    /// Matching is exact and case-sensitive, so "live" or " Live" throws RELEASE_CHANNEL_INVALID
    /// instead of falling back to a default channel.
    /// </summary>
    public static PosReleaseIdentity Parse(string value) => value switch
    {
        "Live" => new(PosReleaseChannel.Live, "JALLAVAN POS", "LIVE"),
        "Tester" => new(PosReleaseChannel.Tester, "JALLAVAN POS TESTER", "TESTER"),
        _ => throw new InvalidOperationException("RELEASE_CHANNEL_INVALID"),
    };
}

public sealed record PosChannelPaths(
    string Config, string Data, string Logs, string Cache, string Temp, string OfflineQueue)
{
    public static PosChannelPaths For(
        PosReleaseIdentity release,
        string programData,
        string localData)
    {
        if (string.IsNullOrWhiteSpace(programData) ||
            string.IsNullOrWhiteSpace(localData))
            throw new ArgumentException("Storage roots are required.");
        // Tester paths nest under JALLAVAN\POS\TESTER, inside the live root, so both editions can
        // share one machine without sharing files.
        var suffix = release.IsTester
            ? Path.Combine("JALLAVAN", "POS", "TESTER")
            : Path.Combine("JALLAVAN", "POS");
        // GetFullPath normalises the combined root. For example, programData C:\ProgramData on
        // Tester gives C:\ProgramData\JALLAVAN\POS\TESTER, and its config folder is that path plus
        // \config.
        var roaming = Path.GetFullPath(Path.Combine(programData, suffix));
        var local = Path.GetFullPath(Path.Combine(localData, suffix));
        // Config, data, logs and the offline queue file sit under the programData root, while
        // cache and temp go under localData.
        return new(Path.Combine(roaming, "config"), Path.Combine(roaming, "data"),
            Path.Combine(roaming, "logs"), Path.Combine(local, "cache"),
            Path.Combine(local, "temp"), Path.Combine(roaming, "offline", "queue.db"));
    }
}

public static class PosChannelGuards
{
    /// <summary>
    /// One spelling of each central host for the whole POS: the setting that
    /// JallavanEndpointAuthority reads, which also decides which endpoints are accepted.
    /// </summary>
    public static readonly string LiveCentralHost = JallavanEndpointAuthority.LiveCentralHost;
    public static readonly string TesterCentralHost = JallavanEndpointAuthority.TesterCentralHost;
    public static string CentralHost(PosReleaseIdentity release) => release.IsTester ? TesterCentralHost : LiveCentralHost;
    public static string CentralCredentialTarget(PosReleaseIdentity release, string credentialId) =>
        release.IsTester
            ? $"JALLAVAN/POS/TESTER/CENTRAL/{credentialId}"
            : $"JALLAVAN/POS/CENTRAL/{credentialId}";
    /// <summary>
    /// An empty device id throws, so a key target always names a real device. The N format writes
    /// the Guid as 32 hex digits without hyphens.
    /// </summary>
    public static string OfflineKeyTarget(PosReleaseIdentity release, Guid deviceId) =>
        deviceId == Guid.Empty ? throw new ArgumentException() : release.IsTester
            ? $"JALLAVAN/POS/TESTER/OFFLINE-DATA/{deviceId:N}"
            : $"JALLAVAN/POS/OFFLINE-DATA/{deviceId:N}";
    /// <summary>
    /// The Local\ prefix scopes the named mutex to the current Windows session, and each channel
    /// gets its own name.
    /// </summary>
    public static string MutexName(PosReleaseIdentity release) =>
        release.IsTester ? "Local\\JALLAVAN.POS.TESTER" : "Local\\JALLAVAN.POS";
    /// <summary>
    /// For example, operation "backup" on Tester gives jallavan-pos-tester-backup. The operation
    /// text is inserted as given, without checks.
    /// </summary>
    public static string TempName(PosReleaseIdentity release, string operation) =>
        $"jallavan-pos-{(release.IsTester ? "tester" : "live")}-{operation}";
    /// <summary>
    /// Maps the channel onto JallavanEnvironment and hands the endpoint check to
    /// JallavanEndpointAuthority, returning whatever RequireCentral returns.
    /// </summary>
    public static Uri RequireCentralEndpoint(PosReleaseIdentity release, Uri endpoint) =>
        JallavanEndpointAuthority.RequireCentral(release.IsTester
            ? JallavanEnvironment.Tester
            : JallavanEnvironment.Live, endpoint);
}

public sealed record PosReleaseFile(string Path, long Bytes, string Sha256);
public sealed record PosReleaseCompatibility(
    string ApiVersion, string ProtocolVersion,
    int MinimumLocalSchema, int MaximumLocalSchema, int MinimumCentralSchema);
