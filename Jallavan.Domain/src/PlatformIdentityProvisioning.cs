/*
 * Records a platform administrator's request to provision a device identity for a store, as an
 * audit row with no mutators. The constructor refuses any actor type other than `PLATFORM_ADMIN`.
 * It then requires the store, terminal and device to share the tenant, the terminal to belong to
 * the store, the device to belong to the terminal, and the device to be `ACTIVE`.
 */
namespace Jallavan.Domain;

/// <summary>Immutable audit receipt for a Store-side PlatformAdmin provisioning intent.</summary>
public sealed class PlatformIdentityProvisioning : Entity
{
    private PlatformIdentityProvisioning() { }
    public PlatformIdentityProvisioning(Tenant tenant, Store store, Terminal terminal, Device device, string tenantReference,
        Guid operationId, PlatformAdministrativeActorType actorType, string actorId, string reason, string requestFingerprint, DateTimeOffset occurredAtUtc)
    {
        // The operation id is checked first, so an empty id throws `ArgumentException` even when
        // the actor type is also wrong.
        if (operationId == Guid.Empty) { throw new ArgumentException("Operation ID is required."); }
        // A wrong actor type raises `UnauthorizedAccessException` rather than `ArgumentException`,
        // which keeps permission failures apart from malformed input.
        if (actorType != PlatformAdministrativeActorType.PLATFORM_ADMIN) { throw new UnauthorizedAccessException("PLATFORM_ADMIN_REQUIRED"); }
        Guard.Scope(tenant.Id, store.TenantId); Guard.Scope(tenant.Id, terminal.TenantId); Guard.Scope(tenant.Id, device.TenantId);
        // Each link in the store, terminal and device chain is checked, and a device that is not
        // `ACTIVE` fails with the same message as a broken link.
        if (terminal.StoreId != store.Id || device.TerminalId != terminal.Id || device.Status != DeviceStatus.ACTIVE) { throw new ArgumentException("Provisioned identity chain is invalid."); }
        TenantId = tenant.Id; StoreId = store.Id; TerminalId = terminal.Id; DeviceId = device.Id;
        TenantReference = Guard.Text(tenantReference, 32); OperationId = operationId;
        AdministrativeActorType = actorType; AdministrativeActorId = Guard.Text(actorId, 256);
        Reason = Guard.Text(reason, 1000); RequestFingerprint = Guard.Text(requestFingerprint, 64); OccurredAtUtc = Guard.Utc(occurredAtUtc);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    public string TenantReference { get; private set; } = "";
    public Guid OperationId { get; private set; }
    public PlatformAdministrativeActorType AdministrativeActorType { get; private set; }
    public string AdministrativeActorId { get; private set; } = "";
    public string Reason { get; private set; } = "";
    public string RequestFingerprint { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
}
