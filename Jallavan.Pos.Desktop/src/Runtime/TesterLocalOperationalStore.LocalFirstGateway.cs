/*
 * Serves product reads from a local SQLite-backed store and commits product edits there first,
 * then pushes them to a central gateway from a background outbox worker. Each local write raises
 * LocalProductChanged and calls Signal, which wakes RunBackgroundAsync. That loop reconciles
 * stored conflicts when a reconciliation is requested, drains the outbox in batches of up to 16
 * until a batch comes back empty, and then waits up to two seconds for the next signal. DrainAsync
 * replays each claimed mutation against central and then confirms it, accepts it, rebases it or
 * records a retry. Category operations skip the local store and go straight to central. The
 * instance state shared between callers and the worker is the drain gate, the wake semaphore and
 * the reconciliation flag.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Pos.Desktop.Runtime;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore
{
    /// <summary>
    /// Reads every row into its own object array. GetValues fills SQL NULL columns with
    /// DBNull.Value, so unlike ScalarAsync, callers see DBNull rather than null in the rows.
    /// </summary>
    private static async Task<List<object?[]>> RowsAsync(
        Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction? tx,
        string sql,
        CancellationToken ct,
        params (string, object?)[] args)
    {
        await using var cmd = c.CreateCommand();
        // The transaction may be null. When one is given, the read runs inside it and sees that
        // transaction's own uncommitted writes.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // A null argument is bound as DBNull.Value, so it reaches SQLite as NULL.
        foreach (var p in args) cmd.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var result = new List<object?[]>();
        while (await r.ReadAsync(ct))
        {
            // The array is sized from FieldCount for each row, so every column of the SELECT lands
            // in the array in select order.
            var row = new object?[r.FieldCount];
            r.GetValues(row);
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Returns the first column of the first row. Both "no row" (ExecuteScalarAsync yields null)
    /// and a SQL NULL value (DBNull, converted below) come back to the caller as null.
    /// </summary>
    private static async Task<object?> ScalarAsync(
        Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction? tx,
        string sql,
        CancellationToken ct,
        params (string, object?)[] args)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var p in args) cmd.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
        var value = await cmd.ExecuteScalarAsync(ct);
        return value is DBNull ? null : value;
    }
}

public sealed class LocalFirstProductGateway : IPosProductGateway
{
    private readonly TesterLocalOperationalStore local;
    private readonly IPosProductGateway central;
    public event Action<Guid>? LocalProductChanged;
    /// <summary>
    /// Lets only one DrainAsync run at a time. A second caller does not queue behind it; it returns
    /// 0 at once.
    /// </summary>
    private readonly SemaphoreSlim drainGate = new(1, 1);
    /// <summary>
    /// Starts at zero with a maximum of one, so several Signal calls made before the worker waits
    /// collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Set to 1 (not 0) initially so the first background pass runs ReconcileConflictsAsync.
    /// ConnectivityRecovered sets it back to 1, and the worker clears it atomically with
    /// Interlocked.Exchange.
    /// </summary>
    private int reconciliationRequested = 1;

    public LocalFirstProductGateway(
        TesterLocalOperationalStore local,
        IPosProductGateway central)
    {
        this.local = local;
        this.central = central;
    }

    /// <summary>
    /// Answers only from the local store. A product missing locally throws KeyNotFoundException
    /// even if central has it.
    /// </summary>
    public async Task<ProductEditorSnapshot> GetAsync(Guid productId, CancellationToken ct = default) =>
        await local.GetProductAsync(productId, ct) ?? throw new KeyNotFoundException();

    public Task<PosBarcodeOwner> ResolveBarcodeAsync(string barcode, CancellationToken ct = default) =>
        local.ResolveBarcodeAsync(barcode, ct);

    public Task<bool> GetWebshopEnabledAsync(Guid productId, CancellationToken ct = default) =>
        local.GetWebshopEnabledAsync(productId, ct);

    public async Task<ProductEditorSnapshot> SaveAsync(
        Guid productId,
        PosProductUpdate update,
        CancellationToken ct = default)
    {
        // The returned projection is the local result. Central receives the change later, when the
        // worker drains the outbox, so this call works without a connection to central.
        var projection = await local.CommitUpdateAsync(productId, update, ct);
        LocalProductChanged?.Invoke(productId);
        Signal();
        return projection;
    }

    public async Task<PosProductCreateResult> CreateAsync(
        PosProductCreate product,
        CancellationToken ct = default)
    {
        var result = await local.CreateProductAsync(product, ct);
        LocalProductChanged?.Invoke(result.Product.ProductId);
        Signal();
        return result;
    }

    public async Task DeactivateAsync(
        Guid productId,
        long expectedVersion,
        string reason,
        Guid operationId,
        CancellationToken ct = default)
    {
        // Only the local deletion is recorded here, keyed by expectedVersion and operationId. The
        // reason argument is not passed to the local store.
        await local.CommitDeletionAsync(productId, expectedVersion, operationId, ct);
        LocalProductChanged?.Invoke(productId);
        Signal();
    }

    public Task<IReadOnlyList<PosCategoryProjection>> CategoriesAsync(CancellationToken ct = default) =>
        local.CategoriesAsync(ct);

    public Task<IReadOnlyList<PosTaxClassProjection>> TaxClassesAsync(CancellationToken ct = default) =>
        local.TaxClassesAsync(ct);

    /// <summary>
    /// Category writes bypass the outbox and call central directly, so they complete or fail
    /// together with the central request.
    /// </summary>
    public Task<PosCategoryProjection> CreateCategoryAsync(
        string name,
        Guid? parentId,
        int sortOrder,
        bool webshopEnabled,
        Guid operationId,
        CancellationToken ct = default) =>
        central.CreateCategoryAsync(name, parentId, sortOrder, webshopEnabled, operationId, ct);

    public Task<PosCategoryProjection> SaveCategoryAsync(
        Guid categoryId,
        string name,
        Guid? parentId,
        int sortOrder,
        bool webshopEnabled,
        long expectedVersion,
        Guid operationId,
        CancellationToken ct = default) =>
        central.SaveCategoryAsync(categoryId, name, parentId, sortOrder, webshopEnabled, expectedVersion, operationId, ct);

    public Task<PosCategoryProjection> DeactivateCategoryAsync(
        Guid categoryId,
        long expectedVersion,
        string reason,
        Guid operationId,
        CancellationToken ct = default) =>
        central.DeactivateCategoryAsync(categoryId, expectedVersion, reason, operationId, ct);

    public async Task<PosProductImageResult> UploadImageAsync(
        Guid productId,
        string filePath,
        CancellationToken ct = default)
    {
        var result = await local.CommitImageAsync(productId, filePath, ct);
        LocalProductChanged?.Invoke(productId);
        Signal();
        return result;
    }

    /// <summary>
    /// Enriches each stored conflict with current central data. When the local context is missing,
    /// the conflict is passed through unchanged. When a central read fails, the name, EAN and local
    /// version are still filled in, but Fields and TenantVersion keep their stored values.
    /// </summary>
    public async Task<IReadOnlyList<LocalProductConflict>> ConflictsAsync(CancellationToken ct = default)
    {
        var conflicts = await local.ConflictsAsync(ct);
        var result = new List<LocalProductConflict>(conflicts.Count);
        foreach (var conflict in conflicts)
        {
            var context = await local.ConflictContextAsync(conflict.ProductId, ct);
            if (context is null)
            {
                result.Add(conflict);
                continue;
            }
            LocalProductConflict? hydrated = null;
            try
            {
                var authoritative = await central.GetAsync(conflict.ProductId, ct);
                var webshop = await central.GetWebshopEnabledAsync(conflict.ProductId, ct);
                // Keeps only the affected fields whose local and central values still differ. For
                // example, if Name and Price are listed but only Price now differs, Fields holds
                // just the Price entry with both values.
                var fields = context.AffectedFields
                    .Where(x => TesterLocalOperationalStore.ConflictFieldValue(x, context.Local, context.LocalWebshopEnabled) != TesterLocalOperationalStore.ConflictFieldValue(x, authoritative, webshop))
                    .Select(x => new LocalProductConflictField(
                        x,
                        TesterLocalOperationalStore.ConflictFieldValue(x, context.Local, context.LocalWebshopEnabled),
                        TesterLocalOperationalStore.ConflictFieldValue(x, authoritative, webshop)))
                    .ToArray();
                hydrated = conflict with
                {
                    ProductName = context.Local.Name,
                    Ean = context.Local.Ean,
                    Fields = fields,
                    LocalVersion = context.LocalVersion,
                    TenantVersion = authoritative.Version
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                hydrated = conflict with
                {
                    ProductName = context.Local.Name,
                    Ean = context.Local.Ean,
                    LocalVersion = context.LocalVersion
                };
            }
            result.Add(hydrated);
        }
        return result;
    }

    public Task<IReadOnlyList<LocalProductOutboxDiagnostic>> PendingDiagnosticsAsync(CancellationToken ct = default) =>
        local.PendingDiagnosticsAsync(ct);

    public async Task ResolveConflictAsync(
        Guid operationId,
        Guid productId,
        bool keepLocal,
        CancellationToken ct = default)
    {
        // Central state is fetched before anything changes locally, so if central cannot be read
        // the exception propagates and the conflict stays as it was.
        var authoritative = await central.GetAsync(productId, ct);
        var webshop = await central.GetWebshopEnabledAsync(productId, ct);
        await local.ResolveConflictAsync(operationId, authoritative, webshop, keepLocal, ct);
        LocalProductChanged?.Invoke(productId);
        // Only keeping the local version leaves something to push, so the outbox worker is woken
        // only in that case.
        if (keepLocal)
        {
            Signal();
        }
    }

    public void Signal()
    {
        // Checking CurrentCount before Release keeps the semaphore from being released past its
        // maximum of one.
        if (wake.CurrentCount == 0)
        {
            wake.Release();
        }
    }

    public void ConnectivityRecovered()
    {
        // The flag is set before the wake-up is triggered, so the pass that the wake starts sees
        // the reconciliation request.
        Interlocked.Exchange(ref reconciliationRequested, 1);
        // Runs without being awaited, so the caller returns at once.
        _ = RecoverAndSignalAsync();
    }

    private async Task RecoverAndSignalAsync()
    {
        try
        {
            await local.WakeRetryableOutboxAsync();
        }
        finally
        {
            // In the finally block, the worker is woken even if WakeRetryableOutboxAsync throws.
            Signal();
        }
    }

    public async Task<IReadOnlyList<LocalProductConflictReconciliation>> ReconcileConflictsAsync(CancellationToken ct = default)
    {
        var conflicts = await local.ConflictsAsync(ct);
        var result = new List<LocalProductConflictReconciliation>();
        // Each product is reconciled once, even when it has several conflicting operations,
        // because ReconcileConflictChainAsync handles the whole chain for that product.
        foreach (var productId in conflicts.Select(x => x.ProductId).Distinct())
        {
            try
            {
                var authoritative = await central.GetAsync(productId, ct);
                var webshop = await central.GetWebshopEnabledAsync(productId, ct);
                var outcome = await local.ReconcileConflictChainAsync(productId, authoritative, webshop, ct);
                result.Add(outcome);
                // Every disposition except GenuineConflict changed local state, so listeners are
                // notified. Only RebasedLocal leaves a local edit to push, so only that case wakes
                // the drain.
                if (outcome.Disposition != LocalProductConflictDisposition.GenuineConflict)
                {
                    LocalProductChanged?.Invoke(productId);
                }
                if (outcome.Disposition == LocalProductConflictDisposition.RebasedLocal)
                {
                    Signal();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Keep the visible conflict. Another tenant projection may be unavailable while
                // unrelated products continue to be checked.
            }
        }
        return result;
    }

    public async Task<int> DrainAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a try-acquire. If another drain is running, the call returns
        // 0, which also ends the drain loop in RunBackgroundAsync.
        if (!await drainGate.WaitAsync(0, ct))
        {
            return 0;
        }
        // Starts as an empty list so the finally block can release claims safely even when
        // ClaimAsync throws.
        IReadOnlyList<LocalProductOutboxItem> claimed = [];
        try
        {
            claimed = await local.ClaimAsync(maximum: 16, ct);
            foreach (var item in claimed)
            {
                // Parsing happens outside the per-item try. A payload that cannot be parsed ends
                // the whole batch: the claims are released in finally and the exception reaches
                // the caller.
                var mutation = TesterLocalOperationalStore.ParseMutation(item.Payload);
                try
                {
                    ProductEditorSnapshot accepted;
                    bool webshop;
                    // Any kind other than DELETE, CREATE, IMAGE_REMOVE or IMAGE is replayed as a
                    // product update.
                    if (mutation.Kind == "DELETE")
                    {
                        // The deletion is sent against the server version the local edit was based
                        // on. On success, the continue skips ConfirmOutboxOperationAsync, because
                        // there is no accepted snapshot to store.
                        await central.DeactivateAsync(
                            mutation.ProductId,
                            mutation.BaseServerVersion,
                            "POS product removal",
                            mutation.OperationId,
                            ct);
                        await local.AcceptDeletionAsync(mutation.ProductId, mutation.OperationId, ct);
                        LocalProductChanged?.Invoke(mutation.ProductId);
                        continue;
                    }
                    else if (mutation.Kind == "CREATE")
                    {
                        var result = await central.CreateAsync(mutation.Create!, ct);
                        accepted = result.Product;
                        webshop = result.WebshopEnabled;
                    }
                    else if (mutation.Kind == "IMAGE_REMOVE")
                    {
                        await central.RemoveImageAsync(
                            mutation.ProductId,
                            mutation.OperationId,
                            mutation.ExpectedImageHash,
                            ct);
                        accepted = await central.GetAsync(mutation.ProductId, ct);
                        // The image calls return no product snapshot here, so central is re-read
                        // for it, while the webshop flag is taken from the local store.
                        webshop = await local.GetWebshopEnabledAsync(mutation.ProductId, ct);
                    }
                    else if (mutation.Kind == "IMAGE")
                    {
                        await central.UploadImageAsync(mutation.ProductId, mutation.ImagePath!, mutation.OperationId, ct);
                        accepted = await central.GetAsync(mutation.ProductId, ct);
                        webshop = await local.GetWebshopEnabledAsync(mutation.ProductId, ct);
                    }
                    else
                    {
                        accepted = await central.SaveAsync(mutation.ProductId, mutation.Update, ct);
                        // When the update sets the webshop flag, that value is used; otherwise
                        // central is asked for the current flag.
                        webshop = mutation.Update.WebshopEnabled ?? await central.GetWebshopEnabledAsync(mutation.ProductId, ct);
                    }
                    // Stores central's accepted snapshot as the confirmed state for this
                    // operation.
                    await local.ConfirmOutboxOperationAsync(item.OperationId, accepted, webshop, ct);
                    LocalProductChanged?.Invoke(accepted.ProductId);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception error)
                {
                    // A 404 on delete means the product is already gone centrally, so the deletion
                    // is accepted locally instead of being retried.
                    if (mutation.Kind == "DELETE" && error is TesterCentralApiException centralError
                        && centralError.ResponseStatusCode == HttpStatusCode.NotFound)
                    {
                        await local.AcceptDeletionAsync(mutation.ProductId, mutation.OperationId, ct);
                        continue;
                    }
                    // When a delete is rejected for its version, the current central version is
                    // read and the deletion is rebased onto it for a later drain. If that read
                    // returns 404, the deletion is accepted. Any other read error escapes the
                    // batch. Neither path records a retry.
                    if (mutation.Kind == "DELETE" && error is TesterCentralApiException deleteRejection
                        && deleteRejection.Code == "VERSION_CONFLICT")
                    {
                        var deleted = false;
                        try
                        {
                            var current = await central.GetAsync(mutation.ProductId, ct);
                            await local.RebaseDeletionAsync(mutation.OperationId, current.Version, ct);
                        }
                        catch (TesterCentralApiException readError)
                            when (readError.ResponseStatusCode == HttpStatusCode.NotFound)
                        {
                            deleted = true;
                        }
                        if (deleted)
                        {
                            await local.AcceptDeletionAsync(mutation.ProductId, mutation.OperationId, ct);
                            continue;
                        }
                        continue;
                    }
                    // A rejection counts as a conflict when it is HTTP 409 or carries one of these
                    // codes. For example, a 400 with code BARCODE_ALREADY_OWNED is a conflict,
                    // while a timeout is not.
                    var conflict = error is TesterCentralApiException rejected
                        && (rejected.ResponseStatusCode == HttpStatusCode.Conflict
                            || rejected.Code is "VERSION_CONFLICT"
                                or "BARCODE_ALREADY_OWNED"
                                or "BARCODE_ALREADY_OWNED_BY_ANOTHER_PRODUCT"
                                or "IDEMPOTENCY_KEY_REUSE_MISMATCH");
                    // True when central already holds a state equivalent to the local edit. In
                    // that case no retry is recorded and listeners are notified.
                    var converged = false;
                    if (conflict)
                    {
                        try
                        {
                            var accepted = await central.GetAsync(mutation.ProductId, ct);
                            var webshop = await central.GetWebshopEnabledAsync(mutation.ProductId, ct);
                            converged = await local.AcceptEquivalentCentralProjectionAsync(
                                mutation.ProductId, accepted, webshop, ct);
                            if (converged)
                            {
                                LocalProductChanged?.Invoke(mutation.ProductId);
                            }
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch
                        {
                            // Keep the durable blocker and the local edit visible.
                        }
                    }
                    if (!converged)
                    {
                        // Records the error as "TypeName:Message", for example
                        // "TesterCentralApiException:...", together with the conflict flag, so a
                        // conflict stays visible as a durable blocker.
                        await local.RetryAsync(
                            item.OperationId,
                            error.GetType().Name + ":" + error.Message,
                            conflict,
                            ct);
                    }
                }
            }
            // Counts every claimed item, including ones that failed and were sent for retry, so
            // the caller keeps draining while claims keep coming back.
            return claimed.Count;
        }
        finally
        {
            try
            {
                // CancellationToken.None lets the claims be released even after the caller
                // cancelled. The nested finally frees the drain gate even if the release itself
                // throws.
                await local.ReleaseClaimsAsync(claimed.Select(x => x.OperationId), CancellationToken.None);
            }
            finally
            {
                drainGate.Release();
            }
        }
    }

    /// <summary>
    /// Runs until ct is cancelled. Each pass reconciles if requested, drains until DrainAsync
    /// returns 0, then sleeps until a Signal arrives or two seconds pass.
    /// </summary>
    public async Task RunBackgroundAsync(CancellationToken ct = default)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Consume the recovery token before scanning. A recovery event arriving during
                // the scan may already target an earlier product, so a single post-scan token
                // could hide a later newly rebased product for the full polling interval.
                if (Interlocked.Exchange(ref reconciliationRequested, 0) == 1)
                {
                    await ReconcileConflictsAsync(ct);
                }
                // The empty body is intentional: the loop simply repeats DrainAsync until a batch
                // claims nothing or another drain holds the gate.
                while (!ct.IsCancellationRequested && await DrainAsync(ct) > 0)
                {
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Outbox rows retain their attempt and error. One transient failure must not
                // stop the recovery worker before it observes a later Central projection change.
            }
            try
            {
                // A timeout just returns false and the loop goes round again, so the outbox is
                // polled at least every two seconds without a signal.
                await wake.WaitAsync(TimeSpan.FromSeconds(2), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }
}
