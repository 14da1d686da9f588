/*
 * Adapts the SQLite offline business store to the offline convergence contract, forwarding both
 * the last applied sequence lookup and page application directly to the store.
 */
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class OfflineCapableSaleGateway : IPosSaleGateway, ILocalPosSaleReadGateway
{
    private sealed class InventoryConvergenceAdapter(SqliteOfflineBusinessStore sqlite) : IOfflineConvergenceStore
    {
        public Task<long> LastAppliedSequenceAsync(CancellationToken ct = default) => sqlite.LastAppliedSequenceAsync(ct);

        /// <summary>
        /// Pulled pages go to the store's inventory-specific apply method, so this adapter
        /// converges inventory changes only.
        /// </summary>
        public Task<OfflineChangeApplyResult> ApplyChangePageAsync(SyncPullPage page, CancellationToken ct = default) => sqlite.ApplyInventoryChangePageAsync(page, ct);
    }
}
