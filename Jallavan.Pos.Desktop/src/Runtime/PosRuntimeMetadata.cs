/*
 * Builds runtime telemetry from assembly attributes, and checks an installed package against an
 * expected version. Capture reads the running assembly's version and product. It then inspects the
 * update-agent DLL's metadata tables through PEReader without loading that DLL, and reports
 * updater details only when the agent declares UPDATE_V1 with protocol 1. VerifyPackage loads the
 * package's main DLL, runs Capture over it and throws PACKAGE_TELEMETRY_COMPOSITION_INVALID on any
 * mismatch. It then hands a CHECKED, STABLE record to PosTelemetryPolicy.Validate before returning
 * the telemetry.
 */
namespace Jallavan.Pos.Desktop.Runtime;

using System.Diagnostics;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

using Jallavan.Application;

public static class PosRuntimeMetadata
{
    /// <summary>
    /// Both the assembly's informational version and the agent's product version must equal
    /// expectedVersion after the '+' suffix is removed, and the product must be exactly "JALLAVAN
    /// POS TESTER". A package whose agent is missing therefore fails here, because its capability
    /// stays UNAVAILABLE.
    /// </summary>
    public static PosRuntimeTelemetry VerifyPackage(string directory, string expectedVersion) { var application = Assembly.LoadFile(Path.GetFullPath(Path.Combine(directory, "Jallavan.DaldeRio.Pos.Tester.Desktop.dll"))); var telemetry=Capture(application,directory,DateTimeOffset.UtcNow);if(InstalledVersion(application)!=expectedVersion||telemetry.Product!="JALLAVAN POS TESTER"||telemetry.UpdaterVersion!=expectedVersion||telemetry.Capability!="UPDATE_V1"||telemetry.ProtocolVersion!=1)throw new InvalidOperationException("PACKAGE_TELEMETRY_COMPOSITION_INVALID");PosTelemetryPolicy.Validate(new(Guid.NewGuid(),null,null,expectedVersion,SoftwareChannel.STABLE,PosUpdateStage.CHECKED,null,false,false,false,0,telemetry),DateTimeOffset.UtcNow);return telemetry; }
    /// <summary>
    /// SoftwareVersion.Parse only validates the full informational version, and its result is
    /// discarded. The returned string drops everything from the first '+', so "1.4.2+abc123"
    /// becomes "1.4.2"; a missing attribute throws INSTALLED_VERSION_UNKNOWN.
    /// </summary>
    public static string InstalledVersion(Assembly runningAssembly)
    { var version = runningAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? throw new InvalidOperationException("INSTALLED_VERSION_UNKNOWN"); SoftwareVersion.Parse(version); return version.Split('+')[0]; }

    /// <summary>
    /// The agent is inspected only when both the .exe and the .dll exist under update-agent;
    /// otherwise the telemetry keeps a null updater version, UNAVAILABLE and protocol 0. Only
    /// AssemblyMetadataAttribute instances referenced through a MemberReference on a TypeReference
    /// are read. Each blob must start with the 0x0001 prolog or UPDATER_METADATA_INVALID is thrown,
    /// and a repeated key makes Dictionary.Add throw. The timestamp is stored in UTC.
    /// </summary>
    public static PosRuntimeTelemetry Capture(Assembly runningAssembly, string applicationDirectory, DateTimeOffset now) { var version=InstalledVersion(runningAssembly);var product=runningAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product??throw new InvalidOperationException("INSTALLED_PRODUCT_UNKNOWN");var agent=Path.Combine(applicationDirectory,"update-agent","Jallavan.Pos.ReleaseManager.dll");var agentExecutable=Path.Combine(applicationDirectory,"update-agent","Jallavan.Pos.ReleaseManager.exe");string? managerVersion=null;var capability="UNAVAILABLE";int protocol=0;if(File.Exists(agentExecutable)&&File.Exists(agent)){using var stream=File.OpenRead(agent);using var pe=new PEReader(stream);var metadata=pe.GetMetadataReader();var values=new Dictionary<string,string>();foreach(var handle in metadata.GetAssemblyDefinition().GetCustomAttributes()){var attribute=metadata.GetCustomAttribute(handle);if(attribute.Constructor.Kind!=HandleKind.MemberReference)continue;var member=metadata.GetMemberReference((MemberReferenceHandle)attribute.Constructor);if(member.Parent.Kind!=HandleKind.TypeReference)continue;var type=metadata.GetTypeReference((TypeReferenceHandle)member.Parent);if(metadata.GetString(type.Name)!=nameof(AssemblyMetadataAttribute)||metadata.GetString(type.Namespace)!=typeof(AssemblyMetadataAttribute).Namespace)continue;var blob=metadata.GetBlobReader(attribute.Value);if(blob.ReadUInt16()!=1)throw new InvalidOperationException("UPDATER_METADATA_INVALID");values.Add(blob.ReadSerializedString()!,blob.ReadSerializedString()!);}if(values.GetValueOrDefault("JallavanUpdaterCapability")=="UPDATE_V1"&&values.GetValueOrDefault("JallavanUpdaterProtocol")=="1"){managerVersion=FileVersionInfo.GetVersionInfo(agent).ProductVersion??throw new InvalidOperationException("UPDATER_VERSION_UNKNOWN");SoftwareVersion.Parse(managerVersion);managerVersion=managerVersion.Split('+')[0];capability="UPDATE_V1";protocol=1;}} return new(product,null,managerVersion,capability,protocol,now.ToUniversalTime(),null,null,null); }
}
