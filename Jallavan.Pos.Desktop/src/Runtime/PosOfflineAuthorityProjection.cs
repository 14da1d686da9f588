/*
 * Declares a local read gateway for sale receipts and a record that bundles offline authority,
 * product, receipt and generic-policy data.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public interface ILocalPosSaleReadGateway
{
    Task<IReadOnlyList<ReceiptDocument>> LocalReceiptsAsync(int maximum = 200, CancellationToken ct = default);

    /// <summary>
    /// Implementers that don't override this report an all-zero summary with one null field.
    /// </summary>
    Task<OfflineQueueSummary> SaleLifecycleSummaryAsync(CancellationToken ct = default)
        => Task.FromResult(new OfflineQueueSummary(0, 0, 0, 0, 0, 0, null, 0, 0));
}

/// <summary>
/// GenericPolicies defaults to null, so readers must handle a missing list.
/// </summary>
public sealed record PosOfflineAuthorityProjection(
    OfflineAuthoritySnapshot Authority,
    IReadOnlyList<OfflineProductProjection> Products,
    OfflineReceiptSnapshot Receipt,
    IReadOnlyList<OfflineGenericSalePolicyProjection> GenericPolicies = null);
