/*
 * Defines the records a POS device exchanges for update checks, artifact lookup and update
 * reports, plus a policy that validates the optional runtime telemetry carried on a report.
 * Validation returns at once when no telemetry is attached. Otherwise the telemetry must sit on a
 * CHECKED-stage report, and each rule that fails throws an ArgumentException carrying a code
 * string.
 */
using System.Text.Json.Serialization;
namespace Jallavan.Application;

public sealed record PosUpdateCheck(string CurrentVersion, SoftwareChannel Channel, string Availability, PosSoftwareRelease? Latest, string VersionState = "VERSION_UNKNOWN", string CapabilityState = "CAPABILITY_UNKNOWN", DateTimeOffset? ReportedAtUtc = null);

/// <summary>
/// Disallow makes deserialization fail when the JSON holds a property the record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosRuntimeTelemetry(string Product, string? LocalAgentVersion, string? UpdaterVersion, string Capability, int ProtocolVersion, DateTimeOffset ReportedAtUtc, string? BuildFingerprint = null, Guid? DeviceId = null, Guid? TerminalId = null);
/// <summary>
/// A null Telemetry is left out of the serialized JSON, and unknown properties are rejected when
/// reading.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosUpdateReport(Guid EventId, Guid? OperationId, Guid? ReleaseId, string InstalledVersion, SoftwareChannel Channel, PosUpdateStage Stage, string? ErrorCode = null, bool IdentityVerified = false, bool IntegrityPass = false, bool RealtimeConnected = false, long Checkpoint = 0, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PosRuntimeTelemetry? Telemetry = null);

public static class PosTelemetryPolicy
{
    public static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(30);
    public static void Validate(PosUpdateReport report, DateTimeOffset now)
    {
        if (report.Telemetry is null) return;
        if (report.Stage != PosUpdateStage.CHECKED) throw new ArgumentException("TELEMETRY_CHECKED_STAGE_REQUIRED");
        var t = report.Telemetry;
        if (t.Product is not ("JALLAVAN POS" or "JALLAVAN POS TESTER")) throw new ArgumentException("TELEMETRY_PRODUCT_INVALID");
        // The parsed value is discarded, so the call serves only as a format check.
        if (t.LocalAgentVersion is not null) SoftwareVersion.Parse(t.LocalAgentVersion);
        if (t.UpdaterVersion is not null) SoftwareVersion.Parse(t.UpdaterVersion);
        // Only two capability shapes are accepted: UPDATE_V1 with protocol 1 and an updater
        // version, or UNAVAILABLE with protocol 0 and no updater version.
        if (t.Capability == "UPDATE_V1")
        {
            if (t.ProtocolVersion != 1 || t.UpdaterVersion is null) throw new ArgumentException("TELEMETRY_UPDATER_PROTOCOL_INVALID");
        }
        else if (t.Capability != "UNAVAILABLE" || t.ProtocolVersion != 0 || t.UpdaterVersion is not null) throw new ArgumentException("TELEMETRY_CAPABILITY_INVALID");
        // The timestamp must be set, carry a zero offset, and be at most five minutes ahead; with
        // now at 12:00Z, 12:05Z passes and 12:06Z fails.
        if (t.ReportedAtUtc == default || t.ReportedAtUtc.Offset != TimeSpan.Zero || t.ReportedAtUtc > now.AddMinutes(5)) throw new ArgumentException("TELEMETRY_TIMESTAMP_INVALID");
        // "1.4.2+abc" passes; "1.4 beta" fails on the space.
        if (t.BuildFingerprint is not null && (t.BuildFingerprint.Length > 128 || t.BuildFingerprint.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+')))) throw new ArgumentException("TELEMETRY_BUILD_INVALID");
    }
}

public interface IPosUpdateService
{
    Task<PosUpdateCheck> CheckAsync(DeviceScope scope, string currentVersion, string architecture, int localSchema, CancellationToken ct = default);
    Task<PosSoftwareRelease> ArtifactAsync(DeviceScope scope, Guid releaseId, CancellationToken ct = default);
    /// <summary>
    /// By default only the UPDATE_PAYLOAD role is served, through the two-argument overload; any
    /// other role throws KeyNotFoundException.
    /// </summary>
    Task<PosSoftwareRelease> ArtifactAsync(DeviceScope scope, Guid releaseId, SoftwareArtifactRole role, CancellationToken ct = default) { if (role != SoftwareArtifactRole.UPDATE_PAYLOAD) throw new KeyNotFoundException(); return ArtifactAsync(scope, releaseId, ct); }
    Task ReportAsync(DeviceScope scope, PosUpdateReport report, CancellationToken ct = default);
}
