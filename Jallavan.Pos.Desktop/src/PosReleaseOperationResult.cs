/*
 * Immutable value record reporting a release operation's versions, replay state, change flags and
 * reference.
 */
using System;

namespace Jallavan.Pos.Desktop;

/// <summary>
/// Record equality compares every positional field, so identical results compare equal.
/// </summary>
public sealed record PosReleaseOperationResult(
    string Action,
    string Channel,
    string CurrentVersion,
    string LastKnownGoodVersion,
    bool Replayed,
    bool DeviceIdentityChanged,
    bool CredentialChanged,
    bool OfflineQueueChanged,
    bool CentralBusinessTruthChanged,
    string Reference)
{
}
