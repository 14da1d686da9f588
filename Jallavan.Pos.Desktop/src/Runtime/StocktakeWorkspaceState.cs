/*
 * Keeps the desktop state of one stocktake session. Each operation returns a whole session
 * snapshot, and Apply stores it and merges its lines into Lines by product id. Apply updates
 * matching rows in place, adds new rows and removes missing ones, so bound views keep their row
 * objects. Count and scan calls send back the row version from the last snapshot; review, finalize
 * and cancel send the session version. The presentation helpers show expected and variance figures
 * only when the row marks comparison as visible.
 */
using System.Collections.ObjectModel;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Mutable row bound by the view. It is refreshed in place by Apply; Counted comes from the line's
/// physical quantity, and AttemptCount is the size of its attempts list.
/// </summary>
public sealed class StocktakeRowState
{
    public Guid ProductId { get; private set; }
    public long Version { get; private set; }
    public string ProductName { get; private set; } = "";
    public string AmountUnit { get; private set; } = "";
    public string? Barcode { get; private set; }
    public decimal? Counted { get; private set; }
    public decimal? Expected { get; private set; }
    public decimal? Variance { get; private set; }
    public bool ComparisonVisible { get; private set; }
    public StocktakeLineStatus Status { get; private set; }
    public int AttemptCount { get; private set; }
    public StocktakeRowState(StocktakeWorkspaceLine line) => Apply(line);
    public void Apply(StocktakeWorkspaceLine line)
    {
        ProductId = line.ProductId; Version = line.Version; ProductName = line.ProductName;
        AmountUnit = line.AmountUnit; Barcode = line.Barcode; Counted = line.PhysicalQuantity;
        Expected = line.ExpectedQuantity; Variance = line.Variance; ComparisonVisible = line.ComparisonVisible;
        Status = line.Status; AttemptCount = line.Attempts.Count;
    }
}

public sealed class StocktakeWorkspaceState
{
    private readonly IStocktakeWorkspaceOperations? _operations;
    private readonly StocktakeWorkspaceContext? _context;
    private bool _commandInFlight;

    public StocktakeWorkspaceState(IStocktakeWorkspaceOperations? operations = null, StocktakeWorkspaceContext? context = null)
    { _operations = operations; _context = context; Lines = new(); Feedback = ""; }

    public ObservableCollection<StocktakeRowState> Lines { get; }
    public StocktakeWorkspaceSession? Session { get; private set; }
    public StocktakeWorkspaceMode Mode { get; private set; }
    public Guid? LastScannedProductId { get; private set; }
    public string Feedback { get; private set; }
    public bool IsOperational => _operations is not null && _context is not null;
    public int Counted => Session?.CountedCount ?? 0;
    public int Remaining => Session?.RemainingCount ?? 0;
    public bool CanFinalize => Session?.CanFinalize ?? false;

    public async Task StartAsync(StocktakeType type, IReadOnlyCollection<Guid> products, Guid operationId, CancellationToken ct = default)
    {
        Ensure();
        Apply(await _operations!.CreateAsync(_context!, type, products, operationId, null, ct));
        Mode = StocktakeWorkspaceMode.COUNT; Feedback = "COUNT_STARTED";
    }

    public async Task OpenAsync(Guid sessionId, CancellationToken ct = default)
    {
        Ensure();
        Apply(await _operations!.GetAsync(_context!, sessionId, ct));
        // Any status other than COMMITTED, cancelled included, opens in count mode.
        Mode = Session!.Status == StocktakeStatus.COMMITTED ? StocktakeWorkspaceMode.FINALIZED : StocktakeWorkspaceMode.COUNT;
    }

    public async Task CountAsync(Guid productId, decimal quantity, Guid operationId, string? note = null, CancellationToken ct = default)
    {
        Ensure();
        // Single throws when the product has no row or has more than one row. The row's version is
        // sent so the service can compare it against the current line.
        StocktakeRowState row = Lines.Single(x => x.ProductId == productId);
        // Session must have been set by StartAsync or OpenAsync first.
        Apply(await _operations!.SetCountAsync(_context!, Session!.SessionId, productId, quantity, row.Version, operationId, note, ct));
        LastScannedProductId = productId; Feedback = "COUNT_ACCEPTED";
    }

    public async Task ScanAsync(string barcode, Guid operationId, CancellationToken ct = default)
    {
        Ensure();
        // An unmatched barcode only sets feedback and sends nothing. SingleOrDefault still throws
        // if two rows share the barcode.
        StocktakeRowState? row = Lines.SingleOrDefault(x => x.Barcode == barcode);
        if (row is null) { Feedback = "UNKNOWN_OR_OUT_OF_SCOPE_BARCODE"; return; }
        Apply(await _operations!.ScanAsync(_context!, Session!.SessionId, barcode, row.Version, operationId, null, ct));
        LastScannedProductId = row.ProductId; Feedback = "SCAN_ACCEPTED";
    }

    public async Task ReviewAsync(CancellationToken ct = default)
    {
        Ensure(); Apply(await _operations!.ReviewAsync(_context!, Session!.SessionId, Session.Version, ct));
        Mode = StocktakeWorkspaceMode.REVIEW; Feedback = "REVIEW_READY";
    }

    public async Task FinalizeAsync(Guid operationId, string? evidence, CancellationToken ct = default)
    {
        // A second call made while a finalize is running returns without sending anything or
        // changing feedback.
        Ensure(); if (_commandInFlight) return; _commandInFlight = true;
        try
        {
            // Access is checked before finalizing. A refusal throws, but the finally block still
            // clears the flag.
            if (!(await _operations!.AccessAsync(_context!, "STOCKTAKE_FINALIZE", ct)).Granted) throw new UnauthorizedAccessException("STOCKTAKE_FINALIZE_REQUIRED");
            Apply(await _operations.FinalizeAsync(_context!, Session!.SessionId, Session.Version, operationId, evidence, ct));
            Mode = StocktakeWorkspaceMode.FINALIZED; Feedback = "FINALIZED";
        }
        finally { _commandInFlight = false; }
    }

    public async Task CancelAsync(Guid operationId, CancellationToken ct = default)
    {
        Ensure(); Apply(await _operations!.CancelAsync(_context!, Session!.SessionId, Session.Version, operationId, ct));
        // Mode goes back to START while Session and Lines keep the returned snapshot.
        Mode = StocktakeWorkspaceMode.START; Feedback = "CANCELLED_WITHOUT_STOCK_CHANGE";
    }

    /// <summary>
    /// Only switches mode; no history is loaded here.
    /// </summary>
    public void ShowHistory() => Mode = StocktakeWorkspaceMode.HISTORY;

    private void Apply(StocktakeWorkspaceSession session)
    {
        Session = session;
        foreach (StocktakeWorkspaceLine line in session.Lines)
        {
            // SingleOrDefault throws if Lines ever holds two rows for one product id.
            StocktakeRowState? row = Lines.SingleOrDefault(x => x.ProductId == line.ProductId);
            if (row is null) Lines.Add(new(line)); else row.Apply(line);
        }
        // ToArray materializes the rows first, because removing from Lines while the Where query
        // enumerates it would throw. Example: rows A, B, C with a snapshot of A and C removes B.
        foreach (StocktakeRowState row in Lines.Where(x => session.Lines.All(y => y.ProductId != x.ProductId)).ToArray()) Lines.Remove(row);
    }
    private void Ensure() { if (!IsOperational) throw new InvalidOperationException("STOCKTAKE_OPERATIONS_NOT_CONFIGURED"); }
}

public static class BlindStocktakePresentation
{
    /// <summary>
    /// The format shows up to six decimals without trailing zeros: 12.50 gives "12.5 db". A hidden
    /// comparison shows a dash.
    /// </summary>
    public static string Expected(StocktakeRowState row) => row.ComparisonVisible ? $"{row.Expected:0.######} db" : "—";
    /// <summary>
    /// The three format sections handle positive, negative and zero values: 2.5 gives "+2.5", -1
    /// gives "-1", and 0 gives "0".
    /// </summary>
    public static string Variance(StocktakeRowState row) => row.ComparisonVisible ? $"{row.Variance:+0.######;-0.######;0} db" : "—";
    /// <summary>
    /// Filtering by variance is allowed only on rows whose comparison is visible, matching the two
    /// formatters above.
    /// </summary>
    public static bool MayUseVarianceFilter(StocktakeRowState row) => row.ComparisonVisible;
}
