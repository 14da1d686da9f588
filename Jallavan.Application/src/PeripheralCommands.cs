/*
 * Immutable records carry the inputs for reprinting a receipt, printing product labels and testing
 * a peripheral role, each scoped to a tenant, store and terminal with an operation id and acting
 * device, plus a result wrapping peripheral action outcomes.
 */
using System;
using System.Collections.Generic;
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record PostCommitPeripheralResult(
    IReadOnlyList<PeripheralActionResult> Actions);

public sealed record ReprintReceiptCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid ReceiptId,
    Guid OperationId,
    DeviceActor Actor,
    string Reason);

/// <summary>
/// Profile is optional and takes the "80×40 mm" value when a caller omits it.
/// </summary>
public sealed record PrintProductLabelCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid ProductId,
    int Copies,
    Guid OperationId,
    DeviceActor Actor,
    string Profile = "80×40 mm");

public sealed record TestPeripheralCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    PeripheralRole Role,
    Guid OperationId,
    DeviceActor Actor);
