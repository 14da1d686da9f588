/*
 * Holds the desktop state of one stock transfer. Each command builds its request from the
 * configured context plus the transfer id and version of Current, then stores the returned view
 * back in Current and sets a feedback code. Every command throws unless both operations and
 * context were supplied, and all commands except create and history loading also need an open
 * transfer. State-changing commands pass through a single-flight guard, and scans also queue on a
 * one-slot semaphore so each scan uses the version returned by the scan before it.
 */
using System.Collections.ObjectModel;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed record StockTransferWorkspaceContext(Guid TenantId, Guid SourceStoreId, Guid DestinationStoreId, StockTransferActor Actor);
public sealed class StockTransferWorkspaceState
{
    private readonly IStockTransferOperations? _operations;
    private readonly StockTransferWorkspaceContext? _context;
    /// <summary>
    /// Plain flag that Once sets while a command runs and clears in its finally block.
    /// </summary>
    private bool _commandInFlight;
    private readonly SemaphoreSlim _scanTurn = new(1, 1);
    public StockTransferWorkspaceState(IStockTransferOperations? operations = null, StockTransferWorkspaceContext? context = null)
    {
        _operations = operations; _context = context; History = new(); Feedback = "";
    }
    public ObservableCollection<StockTransferView> History { get; }
    public StockTransferView? Current { get; private set; }
    public string Feedback { get; private set; }
    public bool IsOperational => _operations is not null && _context is not null;

    public async Task CreateAsync(Guid operationId, CancellationToken ct = default)
    {
        Ensure();
        // Starts a draft with no lines and replaces any transfer already held in Current.
        Current = await _operations!.CreateAsync(new CreateStockTransferCommand(_context!.TenantId, _context.SourceStoreId, _context.DestinationStoreId, Array.Empty<TransferLineInput>(), operationId, _context.Actor, null), ct);
        Feedback = "TRANSFER_DRAFT_CREATED";
    }
    public async Task ScanAsync(string barcode, Guid operationId, CancellationToken ct = default)
    {
        EnsureCurrent();
        // Scans take turns, so each sends the version the previous one returned; a scan made while
        // a state-changing command is pending is refused, not dropped.
        await _scanTurn.WaitAsync(ct);
        try
        {
            if (!await Once(async () => Current = await _operations!.ScanAsync(new ScanStockTransferBarcodeCommand(_context!.TenantId, Current!.TransferId, Current.Version, barcode, operationId, _context.Actor), ct)))
                throw new InvalidOperationException("STOCK_TRANSFER_COMMAND_PENDING");
        }
        finally { _scanTurn.Release(); }
        // Feedback is only set when the scan went through; a refused scan leaves it as it was.
        Feedback = "BARCODE_ACCEPTED";
    }
    public async Task SubmitAsync(Guid operationId, CancellationToken ct = default)
    {
        // The result of Once is not checked here. A call made while another command is pending
        // sends nothing, yet still sets Feedback.
        await Once(async () => Current = await _operations!.SubmitAsync(new SubmitStockTransferCommand(_context!.TenantId, Current!.TransferId, Current.Version, operationId, _context.Actor), ct));
        Feedback = "TRANSFER_SUBMITTED_NO_STOCK_EFFECT";
    }
    public async Task DispatchAsync(Guid operationId, CancellationToken ct = default)
    {
        await Once(async () => Current = await _operations!.DispatchAsync(new DispatchStockTransferCommand(_context!.TenantId, Current!.TransferId, Current.Version, operationId, _context.Actor, null), ct));
        Feedback = "TRANSFER_DISPATCHED_ATOMICALLY";
    }
    public async Task ReceiveAsync(IReadOnlyList<TransferReceiptLineInput> lines, Guid operationId, CancellationToken ct = default)
    {
        await Once(async () => Current = await _operations!.ReceiveAsync(new ReceiveStockTransferCommand(_context!.TenantId, Current!.TransferId, Current.Version, operationId, _context.Actor, lines, null), ct));
        // The status comes from the returned view, and any status other than COMPLETED is reported
        // as a partial receipt.
        Feedback = Current!.Status == StockTransferStatus.COMPLETED ? "TRANSFER_COMPLETED" : "TRANSFER_PARTIALLY_RECEIVED";
    }
    public async Task CancelAsync(Guid operationId, CancellationToken ct = default)
    {
        await Once(async () => Current = await _operations!.CancelAsync(new CancelStockTransferCommand(_context!.TenantId, Current!.TransferId, Current.Version, operationId, _context.Actor), ct));
        Feedback = "TRANSFER_CANCELLED_NO_STOCK_EFFECT";
    }
    public async Task LoadHistoryAsync(CancellationToken ct = default)
    {
        Ensure();
        // Asks for at most 100 rows, and only for the context's source store.
        var rows = await _operations!.HistoryAsync(_context!.TenantId, _context.SourceStoreId, _context.Actor, 100, ct);
        // The collection is cleared and refilled in place, so views bound to History keep the same
        // collection instance.
        History.Clear(); foreach (var row in rows) History.Add(row);
        Feedback = "TRANSFER_HISTORY_LOADED";
    }
    /// <summary>
    /// Runs a state-changing command only if none is pending; a duplicate call returns false
    /// instead of sending twice.
    /// </summary>
    private async Task<bool> Once(Func<Task> command)
    {
        // The configuration and open-transfer checks run before the flag test, so they still throw
        // while a command is pending. The finally block resets the flag, so a command that throws
        // does not block later ones.
        EnsureCurrent(); if (_commandInFlight) return false; _commandInFlight = true;
        try { await command(); return true; } finally { _commandInFlight = false; }
    }
    private void Ensure() { if (!IsOperational) throw new InvalidOperationException("STOCK_TRANSFER_OPERATIONS_NOT_CONFIGURED"); }
    private void EnsureCurrent() { Ensure(); if (Current is null) throw new InvalidOperationException("STOCK_TRANSFER_NOT_OPEN"); }
}
