/*
 * Declares immutable records for tester catalogue, delta-check, bootstrap-progress and
 * offline-preparation results, plus a convergence store that forwards each call to a replaceable
 * inner store. Set installs or swaps that store, and until then each call returns a neutral
 * default instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record TesterCatalogueComposition(
    DeviceBootstrapIdentity Identity,
    IReadOnlyList<ProductCardModel> Products,
    string? ResumeCursor = null);

public sealed record TesterDeltaCheck(
    string NextCursor, bool CatalogueRefreshRequired, int ChangeCount);

public sealed record TesterBootstrapProgress(
    int Page, int Processed, int Total,
    int Products, int Barcodes, int Categories,
    int Inventory = 0, int Promotions = 0, int Other = 0);

public sealed record TesterOfflinePreparation(
    TesterOperationalComposition Composition,
    PosOfflineAuthorityProjection Authority);

public sealed class SwitchingOfflineConvergenceStore
    : IOfflineConvergenceStore
{
    /// <summary>
    /// Null until Set runs; read and written through Volatile so a store installed on one thread is
    /// seen by calls on others.
    /// </summary>
    private IOfflineConvergenceStore? target;

    public Task<bool> VerifyOwnSequenceAsync(Guid terminalId,
        CancellationToken ct = default) =>
        Volatile.Read(ref target)?.VerifyOwnSequenceAsync(terminalId, ct)
        ?? Task.FromResult(false);

    public void Set(IOfflineConvergenceStore value) =>
        Volatile.Write(ref target, value);

    public Task<long> LastAppliedSequenceAsync(
        CancellationToken ct = default) =>
        Volatile.Read(ref target)?.LastAppliedSequenceAsync(ct)
        ?? Task.FromResult(0L);

    public async Task<OfflineChangeApplyResult> ApplyChangePageAsync(
        SyncPullPage page, CancellationToken ct = default)
    {
        // Read once into a local so the null check and the forwarded call use the same store even
        // if Set swaps it meanwhile; with no store, the result carries LastAppliedSequenceAsync's
        // value and zero counts.
        var current = Volatile.Read(ref target);
        return current is null
            ? new OfflineChangeApplyResult(
                await LastAppliedSequenceAsync(ct), 0, 0, 0)
            : await current.ApplyChangePageAsync(page, ct);
    }
}
