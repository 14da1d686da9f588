/*
 * Declares the printer transports and a peripheral execution service. The receipt and label
 * transports take a device binding snapshot on every call and share a diagnostic print method. The
 * execution service covers post-sale peripherals, receipt reprint, label printing and peripheral
 * tests.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IReceiptPrinterTransport
{
    Task PrintReceiptAsync(DeviceBindingSnapshot binding, ReceiptDocument document, CancellationToken cancellationToken = default);
    Task PrintDiagnosticAsync(DeviceBindingSnapshot binding, DiagnosticPrintDocument document, CancellationToken cancellationToken = default);
}

public interface ILabelPrinterTransport
{
    Task PrintLabelsAsync(DeviceBindingSnapshot binding, ProductLabelDocument document, int copies, CancellationToken cancellationToken = default);
    Task PrintDiagnosticAsync(DeviceBindingSnapshot binding, DiagnosticPrintDocument document, CancellationToken cancellationToken = default);
}

public interface IPeripheralExecutionService
{
    /// <summary>
    /// ExecuteAfterSaleAsync returns a post-commit result type, which differs from the action
    /// result the other three calls return.
    /// </summary>
    Task<PostCommitPeripheralResult> ExecuteAfterSaleAsync(PostCommitPeripheralCommand command, CancellationToken cancellationToken = default);
    Task<PeripheralActionResult> ReprintAsync(ReprintReceiptCommand command, CancellationToken cancellationToken = default);
    Task<PeripheralActionResult> PrintLabelAsync(PrintProductLabelCommand command, CancellationToken cancellationToken = default);
    Task<PeripheralActionResult> TestAsync(TestPeripheralCommand command, CancellationToken cancellationToken = default);
}
