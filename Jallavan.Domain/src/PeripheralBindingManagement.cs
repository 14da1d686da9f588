/*
 * Manages terminal peripheral bindings and the evidence around them. `TerminalDeviceBinding`
 * checks tenant, store and terminal scope, plus a role-to-adapter table, when it is built, and
 * re-checks the table on every `Update`. `Unbind` disables a binding rather than removing it.
 * `DeviceBindingMutation` copies a binding's scope and role into an audit row for each change.
 * `PeripheralOperation` records a single print or drawer request that moves from `PENDING` to
 * exactly one final status.
 */
namespace Jallavan.Domain;

/// <summary>Operational/non-financial device configuration binding. It never owns authentication or financial truth.</summary>
public sealed class TerminalDeviceBinding : Entity
{
    private TerminalDeviceBinding() { }
    public TerminalDeviceBinding(Tenant tenant, Store store, Terminal terminal, PeripheralRole role,
        PeripheralAdapterType adapterType, string localIdentifier, string friendlyName, string profile,
        Guid? dependencyBindingId, Guid operationId, string actor)
    {
        // The store and the terminal must both belong to the given tenant, and the terminal must
        // sit in this store. An empty operation id is rejected alongside the store mismatch.
        Guard.Scope(tenant.Id, store.TenantId); Guard.Scope(tenant.Id, terminal.TenantId);
        if (terminal.StoreId != store.Id || operationId == Guid.Empty) { throw new ArgumentException("Invalid Terminal device scope."); }
        // The role and adapter table is checked before any property is assigned, so an invalid
        // combination throws before the binding takes any values.
        Validate(role, adapterType, dependencyBindingId);
        TenantId = tenant.Id; StoreId = store.Id; TerminalId = terminal.Id; Role = role; AdapterType = adapterType;
        LocalIdentifier = Guard.Text(localIdentifier, 500); FriendlyName = Guard.Text(friendlyName, 256);
        Profile = Guard.Text(profile, 100); DependencyBindingId = dependencyBindingId; CreateOperationId = operationId;
        LastChangedBy = Guard.Text(actor, 256);
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public PeripheralRole Role { get; private set; }
    public PeripheralAdapterType AdapterType { get; private set; }
    public string LocalIdentifier { get; private set; } = "";
    public string FriendlyName { get; private set; } = "";
    public string Profile { get; private set; } = "";
    /// <summary>
    /// New bindings start enabled. `Unbind` clears the flag and `Update` sets it again.
    /// </summary>
    public bool Enabled { get; private set; } = true;
    public Guid? DependencyBindingId { get; private set; }
    public Guid CreateOperationId { get; private set; }
    public Guid? LastOperationId { get; private set; }
    public string LastChangedBy { get; private set; } = "";
    public long Version { get; private set; } = 1;

    /// <summary>
    /// `Role` is fixed at construction; only the adapter, identifiers, profile and dependency can
    /// change, and they are re-checked against the existing role. `Update` sets `Enabled` back to
    /// true, so updating an unbound binding binds it again. An empty operation id throws before
    /// anything changes.
    /// </summary>
    public void Update(PeripheralAdapterType adapterType, string localIdentifier, string friendlyName, string profile,
        Guid? dependencyBindingId, Guid operationId, string actor)
    {
        if (operationId == Guid.Empty) { throw new ArgumentException(); }
        Validate(Role, adapterType, dependencyBindingId); AdapterType = adapterType;
        LocalIdentifier = Guard.Text(localIdentifier, 500); FriendlyName = Guard.Text(friendlyName, 256);
        Profile = Guard.Text(profile, 100); DependencyBindingId = dependencyBindingId; Enabled = true;
        LastOperationId = operationId; LastChangedBy = Guard.Text(actor, 256); Touch();
    }
    /// <summary>
    /// Only clears `Enabled` and records who changed it and under which operation. The binding
    /// itself is kept, and calling this on an already disabled binding is not rejected.
    /// </summary>
    public void Unbind(Guid operationId, string actor)
    {
        if (operationId == Guid.Empty) { throw new ArgumentException(); }
        Enabled = false; LastOperationId = operationId; LastChangedBy = Guard.Text(actor, 256); Touch();
    }
    /// <summary>
    /// Example: `CASH_DRAWER` with the `RECEIPT_PRINTER_DRAWER` adapter and a dependency id passes.
    /// The same call with a null dependency throws, and `BARCODE_SCANNER` with any dependency fails
    /// the last rule. A role caught by none of the first four checks accepts any adapter but still
    /// must have no dependency. Only the presence of a dependency id is checked; the binding it
    /// refers to is not looked up here.
    /// </summary>
    private static void Validate(PeripheralRole role, PeripheralAdapterType adapter, Guid? dependency)
    {
        if ((role == PeripheralRole.RECEIPT_PRINTER || role == PeripheralRole.RECEIPT_PRINTER_DRAWER) && adapter != PeripheralAdapterType.WINDOWS_PRINT_QUEUE) { throw new ArgumentException("Printer role requires a Windows print queue adapter."); }
        if (role == PeripheralRole.BARCODE_SCANNER && adapter != PeripheralAdapterType.HID_KEYBOARD) { throw new ArgumentException("Current scanner foundation supports HID keyboard mode."); }
        if (role == PeripheralRole.CASH_DRAWER && (adapter != PeripheralAdapterType.RECEIPT_PRINTER_DRAWER || dependency is null)) { throw new ArgumentException("Current Cash Drawer requires a Receipt Printer binding."); }
        if ((role == PeripheralRole.SCALE || role == PeripheralRole.YZ_DISPLAY) && adapter != PeripheralAdapterType.DEFERRED) { throw new ArgumentException("This device role is deferred."); }
        if (role != PeripheralRole.CASH_DRAWER && dependency is not null) { throw new ArgumentException("Unexpected binding dependency."); }
    }
}

public sealed class DeviceBindingMutation : Entity
{
    private DeviceBindingMutation() { }
    /// <summary>
    /// Scope, binding id and role are copied from the binding at the time of the call, so later
    /// changes to the binding do not alter this row.
    /// </summary>
    public DeviceBindingMutation(TerminalDeviceBinding binding, Guid operationId,
        DeviceBindingMutationAction action, string actor, string evidence, DateTimeOffset at)
    {
        if (operationId == Guid.Empty) { throw new ArgumentException(); }
        TenantId = binding.TenantId; StoreId = binding.StoreId; TerminalId = binding.TerminalId; BindingId = binding.Id;
        Role = binding.Role; OperationId = operationId; Action = action; Actor = Guard.Text(actor, 256);
        Evidence = Guard.Text(evidence, 2000); OccurredAt = Guard.Utc(at);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid BindingId { get; private set; }
    public PeripheralRole Role { get; private set; }
    public Guid OperationId { get; private set; }
    public DeviceBindingMutationAction Action { get; private set; }
    public string Actor { get; private set; } = "";
    public string Evidence { get; private set; } = "";
    public DateTimeOffset OccurredAt { get; private set; }
}

/// <summary>Storage-only evidence for print/drawer operations.</summary>
public sealed class PeripheralOperation : Entity
{
    private PeripheralOperation() { }
    public PeripheralOperation(Guid tenantId, Guid storeId, Guid terminalId, Guid? bindingId,
        PeripheralOperationKind kind, Guid operationId, string actor, DateTimeOffset at,
        Guid? saleId = null, Guid? receiptId = null, Guid? productId = null, string? targetSnapshot = null)
    {
        // The tenant, store, terminal and operation ids are required. The binding, sale, receipt
        // and product ids are optional, so an operation can be recorded without a binding.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty || operationId == Guid.Empty) { throw new ArgumentException(); }
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; BindingId = bindingId; Kind = kind;
        OperationId = operationId; Actor = Guard.Text(actor, 256); RequestedAt = Guard.Utc(at); SaleId = saleId; ReceiptId = receiptId; ProductId = productId;
        TargetSnapshot = Guard.OptionalText(targetSnapshot, 500);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid? BindingId { get; private set; }
    public PeripheralOperationKind Kind { get; private set; }
    /// <summary>
    /// Every operation starts `PENDING`.
    /// </summary>
    public PeripheralOperationStatus Status { get; private set; } = PeripheralOperationStatus.PENDING;
    public Guid OperationId { get; private set; }
    public Guid? SaleId { get; private set; }
    public Guid? ReceiptId { get; private set; }
    public Guid? ProductId { get; private set; }
    /// <summary>Immutable display/audit snapshot of the operation's target.</summary>
    public string? TargetSnapshot { get; private set; }
    public string Actor { get; private set; } = "";
    public DateTimeOffset RequestedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public string? Error { get; private set; }
    public long Version { get; private set; } = 1;

    /// <summary>
    /// Succeed and Fail are allowed only from PENDING, so each operation ends once, either
    /// SUCCEEDED or FAILED.
    /// </summary>
    public void Succeed(DateTimeOffset at)
    { if (Status != PeripheralOperationStatus.PENDING) { throw new InvalidOperationException(); } Status = PeripheralOperationStatus.SUCCEEDED; CompletedAt = Guard.Utc(at); Touch(); }
    /// <summary>
    /// The error text is set only on the failure path, so `Error` stays null for succeeded or
    /// pending operations.
    /// </summary>
    public void Fail(string error, DateTimeOffset at)
    { if (Status != PeripheralOperationStatus.PENDING) { throw new InvalidOperationException(); } Status = PeripheralOperationStatus.FAILED; Error = Guard.Text(error, 2000); CompletedAt = Guard.Utc(at); Touch(); }
}
