/*
 * Immutable records for a release manifest (its files and compatibility) and for the installed
 * release state, which keeps its past release actions as a list of timestamped history entries.
 */
namespace Jallavan.Pos.Desktop;

/// <summary>
/// SourceFingerprint is the only parameter with a default, so callers may leave it out and it
/// becomes null; every other member must be passed.
/// </summary>
public sealed record PosReleaseManifest(
    int FormatVersion,
    string Product,
    string Channel,
    string Version,
    string Commit,
    string Architecture,
    string MinimumWindowsVersion,
    bool SelfContained,
    string CentralAuthority,
    string SigningStatus,
    string ReleaseNotes,
    PosReleaseCompatibility Compatibility,
    IReadOnlyList<PosReleaseFile> Files,
    string? SourceFingerprint = null);

public sealed record PosReleaseHistoryEntry(
    DateTimeOffset AtUtc,
    string Action,
    string Version,
    string Result,
    string? Reference);

public sealed record PosInstalledReleaseState(
    string Channel,
    string CurrentVersion,
    string? LastKnownGoodVersion,
    string CurrentManifestSha256,
    long Generation,
    IReadOnlyList<PosReleaseHistoryEntry> History);
