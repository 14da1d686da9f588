using Jallavan.Domain;
namespace Jallavan.Application;

public static class DeviceAuthorization
{
    public static void RequireManager(DeviceActor actor)
    {
        // Relies on PlatformRole's numeric order: MANAGER and any higher-valued role pass. The role
        // check runs before the reference check, so a low-role actor fails as unauthorized even
        // with a bad reference.
        if (actor.Role < PlatformRole.MANAGER)
            throw new UnauthorizedAccessException("Manager device authority required.");

        // The reference is still validated for authorized callers, capped at 256.
        Guard.Text(actor.Reference, 256);
    }
}

public sealed record DeviceBindingSnapshot(
    Guid Id,
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    PeripheralRole Role,
    PeripheralAdapterType AdapterType,
    string LocalIdentifier,
    string FriendlyName,
    string Profile,
    Guid? DependencyBindingId,
    bool Enabled,
    long Version);

public sealed record SaveDeviceBindingCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    PeripheralRole Role,
    PeripheralAdapterType AdapterType,
    string LocalIdentifier,
    string FriendlyName,
    string Profile,
    Guid? DependencyBindingId,
    long? ExpectedVersion,
    Guid OperationId,
    DeviceActor Actor);

public sealed record UnbindDeviceCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    PeripheralRole Role,
    long ExpectedVersion,
    Guid OperationId,
    DeviceActor Actor);
