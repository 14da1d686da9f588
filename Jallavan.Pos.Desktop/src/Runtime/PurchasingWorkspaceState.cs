/*
 * Holds the desktop state of one direct-receiving draft for a selected supplier and sends every
 * backend step through the operations interface and its session context. A supplier must be
 * selected before scanning. The first scan opens the draft on demand, and each scan merges the
 * returned line into the observable Lines collection by product. Commit and cancel both drop the
 * draft, clear local rows and create a fresh open-operation id, so the next scan opens a new
 * draft. Without operations and context the instance holds only projection state, and methods that
 * reach the backend throw.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>Truth surface for closed direct-product receiving.</summary>
public sealed class PurchasingWorkspaceState
{
    readonly IPurchasingWorkspaceOperations? _operations;
    readonly PurchasingSessionContext? _context;
    Guid? _supplierId;
    PurchasingReceivingDraft? _draft;
    /// <summary>
    /// The same id is passed to every open attempt until a commit or backend cancel replaces it, so
    /// if opening throws, the next scan retries with this id.
    /// </summary>
    Guid _openOperationId;
    /// <summary>
    /// Set for the duration of a commit so that a second CommitAsync call made meanwhile returns
    /// null instead of committing the same draft twice.
    /// </summary>
    bool _commitInFlight;

    public PurchasingWorkspaceState(IPurchasingWorkspaceOperations? operations = null, PurchasingSessionContext? context = null)
    { _operations = operations; _context = context; _openOperationId = Guid.NewGuid(); }
    public System.Collections.ObjectModel.ObservableCollection<ReceivingDraftRow> Lines { get; } = new();
    public bool Dirty { get; private set; }
    public bool MappingResolutionRequired { get; private set; }
    public string? LastScanFeedback { get; private set; }
    public Guid? LastScannedProductId { get; private set; }
    public Guid? SupplierId => _supplierId;
    public PurchasingFinalizationAvailability? FinalizationAvailability { get; private set; }

    /// <summary>True in the production shell; retained false for disposable projection tests.</summary>
    public bool IsOperational => _operations is not null && _context is not null;

    public void SelectSupplier(Guid supplierId)
    {
        if (supplierId == Guid.Empty) throw new ArgumentException("supplierId");
        // A supplier change is refused only while unsaved lines exist. Re-selecting the same
        // supplier, or choosing any supplier while the workspace is clean, is accepted.
        if (Dirty && _supplierId is not null && _supplierId != supplierId) throw new InvalidOperationException("SUPPLIER_CHANGE_REQUIRES_DRAFT_RESET");
        _supplierId = supplierId;
    }

    public async Task<ReceivingDraftRow?> ScanAsync(string barcode, Guid operationId, CancellationToken ct = default)
    {
        EnsureOperational();
        if (_supplierId is null) throw new InvalidOperationException("SUPPLIER_REQUIRED");
        _draft ??= await _operations!.OpenDirectReceivingAsync(_context!, _supplierId.Value, _openOperationId, ct);
        var res = await _operations!.ScanAsync(_context!, _draft, barcode, operationId, ct);
        // Mapping resolution is flagged for any scan state other than RESOLVED, even when no line
        // comes back.
        _draft = res.Draft; LastScanFeedback = res.Message; MappingResolutionRequired = res.State != PurchasingScanState.RESOLVED;
        if (res.Line is null) return null;
        // Rows are only ever added here after this lookup, so Lines keeps at most one row per
        // product and SingleOrDefault finds either that row or none.
        var item = Lines.SingleOrDefault(x => x.ProductId == res.Line.ProductId);
        if (item is null) { item = new ReceivingDraftRow(res.Line); Lines.Add(item); } else item.Apply(res.Line);
        Dirty = true; LastScannedProductId = item.ProductId; return item;
    }

    /// <summary>Finalizes once; clears only after an acknowledged backend commit.</summary>
    public async Task<PurchasingCommitResult?> CommitAsync(Guid operationId, CancellationToken ct = default)
    {
        EnsureOperational();
        // A commit that is already running, a clean workspace or the absence of a draft returns
        // null instead of throwing.
        if (_commitInFlight || !Dirty || _draft is null) return null;
        _commitInFlight = true;
        try
        {
            // Availability is fetched again on every commit, so an earlier grant is never reused.
            // A denied or missing grant throws, and finally clears the flag while the draft and
            // lines stay intact.
            await RefreshFinalizationAvailabilityAsync(ct);
            if (FinalizationAvailability is not { Granted: true })
                throw new UnauthorizedAccessException("RECEIVING_FINALIZE:MANAGER_AUTHORIZATION_REQUIRED");
            var res = await _operations!.CommitAsync(_context!, _draft, operationId, ct);
            // Local state is cleared only after the backend commit returns. If that call throws,
            // the draft, lines and Dirty flag survive so the commit can be retried.
            Dirty = false; Lines.Clear(); LastScannedProductId = null; _draft = null; _openOperationId = Guid.NewGuid(); return res;
        }
        finally { _commitInFlight = false; }
    }

    public async Task<PurchasingFinalizationAvailability> RefreshFinalizationAvailabilityAsync(CancellationToken ct = default)
    {
        EnsureOperational();
        var access = await _operations!.GetFinalizationAvailabilityAsync(_context!, ct);
        return FinalizationAvailability = access;
    }

    /// <summary>
    /// Leaves all state untouched and only reports whether unsaved lines exist.
    /// </summary>
    public bool LeaveForSalesPreservingDraft() => Dirty;

    public async Task CancelAsync(Guid operationId, CancellationToken ct = default)
    {
        // The backend cancel runs only when a draft exists. If it throws, the local clearing below
        // is skipped.
        if (_draft is not null) { EnsureOperational(); await _operations!.CancelAsync(_context!, _draft, operationId, ct); _draft = null; _openOperationId = Guid.NewGuid(); }
        // This reset also works on a non-operational instance. The selected supplier and
        // LastScanFeedback are kept.
        Lines.Clear(); Dirty = false; MappingResolutionRequired = false; LastScannedProductId = null;
    }

    void EnsureOperational()
    {
        if (!IsOperational) throw new InvalidOperationException("PURCHASING_OPERATIONS_NOT_CONFIGURED");
    }
}
