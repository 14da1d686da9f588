/*
 * Immutable records describing a device actor with its platform role, and a device found during
 * discovery with optional detail text.
 */
namespace Jallavan.Application;

using Jallavan.Domain;
using System.Collections.Generic;

public sealed record DeviceActor(string Reference, PlatformRole Role);

public sealed record DiscoveredDevice(
    string LocalIdentifier,
    string FriendlyName,
    PeripheralAdapterType AdapterType,
    ObservedDeviceStatus Status,
    IReadOnlySet<PeripheralRole> SupportedRoles,
    string? Detail = null);
