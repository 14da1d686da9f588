/*
 * Immutable records carrying a request to baseline a product's lot quantities, one allocation
 * against a lot or the unlotted pool, and a lot reconciliation outcome with its totals and
 * difference.
 */
using System;
using System.Collections.Generic;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Rebaseline defaults to false, so callers can omit it.
/// </summary>
public sealed record BaselineProductLotsCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    long ExpectedInventoryBalanceVersion,
    IReadOnlyList<LotBaselineItem> Lots,
    decimal UnlottedQuantity,
    LotActor Actor,
    Guid OperationId,
    string Reason,
    bool Rebaseline = false);

/// <summary>
/// LotId is nullable and sits beside the Unlotted flag.
/// </summary>
public sealed record LotAllocation(Guid? LotId, bool Unlotted, decimal Quantity, decimal BeforeQuantity, decimal AfterQuantity,
    DateOnly? ExpiryDate, int SourceOrder, Guid EffectId);

public sealed record LotReconciliationResult(LotReconciliationStatus Status, decimal? ProductBalance, decimal KnownLotQuantity,
    decimal UnlottedQuantity, decimal Difference, int EffectCount, string Evidence);
