/*
 * Immutable snapshot of sync status as text fields, plus last handshake time, acknowledged
 * sequence and version strings.
 */
namespace Jallavan.Application;

public sealed record SyncDiagnostics(
    string Reachability,
    string Authentication,
    string CatchUp,
    string LastError,
    DateTimeOffset? LastHandshakeAtUtc,
    long LastAcknowledgedSequence,
    string ApiVersion,
    string ProtocolVersion
);
