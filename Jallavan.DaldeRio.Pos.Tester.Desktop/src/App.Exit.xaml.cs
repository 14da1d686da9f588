/*
 * Holds the WPF application's shutdown cleanup and a set of test helpers for a point-of-sale
 * desktop tester. OnExit stops and disposes the background workers, runtime and single-instance
 * mutex before handing off to the base class. Private records shape terminal commands for
 * System.Text.Json, and static helpers read cart quantities, build product updates, and check
 * certification timing or poll a condition until a deadline.
 */
namespace DorleNix;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Lazily yields the given exception, then each InnerException in turn, outermost first; a null
    /// argument yields nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Exception> Chain(Exception error)
    {
        var current = error;
        while (current != null)
        {
            yield return current;
            current = current.InnerException;
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        realtimeSync?.Cancel();
        realtimeSync?.Dispose();
        // The listener is cancelled and the signal set first, so a waiting listener can wake and
        // exit before the signal and listener are disposed.
        activationListener?.Cancel(); activationSignal?.Set(); activationSignal?.Dispose(); activationListener?.Dispose(); runtime?.Dispose();
        if (singleInstance is not null)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; swallowing it lets Dispose and base.OnExit still run.
            try { singleInstance.ReleaseMutex(); } catch (ApplicationException) { }
            singleInstance.Dispose();
        }
        base.OnExit(e);
    }

    private string realtimeDetail = "STARTING";
    /// <summary>
    /// The JsonPropertyName attributes set the wire names tenant, terminal, query and operation;
    /// the other properties keep their default serialized names.
    /// </summary>
    private sealed record CustomerCommand([property: System.Text.Json.Serialization.JsonPropertyName("tenant")] Guid TenantId, [property: System.Text.Json.Serialization.JsonPropertyName("terminal")] Guid DeviceId, string Action, Jallavan.Application.PosCustomer? Customer = null, [property: System.Text.Json.Serialization.JsonPropertyName("query")] string? TaxNumber = null, string? Period = null);
    private sealed record InvoiceCommand([property: System.Text.Json.Serialization.JsonPropertyName("tenant")] Guid TenantId, [property: System.Text.Json.Serialization.JsonPropertyName("terminal")] Guid DeviceId, string Action, Jallavan.Application.InvoiceTestRequest? Request = null, Jallavan.Application.PosCustomer? Customer = null, [property: System.Text.Json.Serialization.JsonPropertyName("operation")] Guid OperationId = default, bool Cancellation = false, QaScope? Scope = null, Jallavan.Pos.Desktop.Runtime.PosSaleSubmission? Submission = null, Jallavan.Application.InvoicePaymentConfirmation? Settlement = null, Jallavan.Application.InvoiceOverviewQuery? Query = null);
    private sealed record LiveTransition(Guid TenantId, Guid StoreId, Guid TerminalId, string TerminalCode, string Authority, string ActivationCode, DateTimeOffset ValidUntilUtc);
    /// <summary>
    /// Single throws if no line or more than one line matches; Quantity skips DRS lines, so a
    /// deposit line with the same EAN is never counted.
    /// </summary>
    internal static decimal Quantity(MainWindow w, string ean) => w.AcceptanceCart.Single(x => !x.IsDrs && x.Ean == ean).Quantity; internal static decimal DrsQuantity(MainWindow w) => w.AcceptanceCart.Single(x => x.IsDrs).Quantity;
    /// <summary>
    /// Copies every card field except name and price, and gives each call a fresh version-7 Guid.
    /// </summary>
    internal static Jallavan.Pos.Desktop.Runtime.PosProductUpdate Update(Jallavan.Pos.Desktop.Runtime.ProductCardModel card, string name, decimal price, long expected) => new(name, card.Amount, card.Unit, price, card.AgeRestricted, card.Drs, card.DrsConfigurationId, card.PrimaryCategoryId, expected, Guid.CreateVersion7(), false, card.Barcode, card.PackageEan, card.PackageQuantity, card.TaxClassId, card.PurchaseCostBrutto, card.TargetGrossMargin, card.DrsQuantityPerMerchandiseUnit, card.Barcodes);
    /// <summary>
    /// Only durations strictly over two seconds fail, so exactly 2000 ms passes; 2345.6 ms is
    /// reported as 2346ms.
    /// </summary>
    internal static void AssertFastCertification(string scenario, TimeSpan elapsed) { if (elapsed > TimeSpan.FromSeconds(2)) throw new TimeoutException($"CERTIFICATION_END_TO_END_OVER_2S_{scenario}_{elapsed.TotalMilliseconds:0}ms"); }
    /// <summary>
    /// Checks the condition, waits 50 ms, and repeats while the deadline is ahead; even a zero
    /// timeout checks once before throwing.
    /// </summary>
    internal static async Task AwaitCertificationConvergence(Func<Task<bool>> condition, TimeSpan timeout, string checkpoint)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        do
        {
            if (await condition()) return;
            await Task.Delay(50);
        } while (DateTimeOffset.UtcNow < deadline);
        throw new TimeoutException($"CERTIFICATION_CONVERGENCE_TIMEOUT_{checkpoint}");
    }
    /// <summary>
    /// Same polling as the method above, but the deadline is tested after each delay; exceptions
    /// from the condition propagate.
    /// </summary>
    internal static async Task AwaitCertificationCheckpoint(Func<Task<bool>> condition, TimeSpan timeout, string checkpoint)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        for (;;)
        {
            if (await condition()) return;
            await Task.Delay(50);
            if (DateTimeOffset.UtcNow >= deadline) break;
        }
        throw new TimeoutException($"CERTIFICATION_CONVERGENCE_TIMEOUT_{checkpoint}");
    }
}
