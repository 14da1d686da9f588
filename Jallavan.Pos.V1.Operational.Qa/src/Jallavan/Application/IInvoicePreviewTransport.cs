/*
 * Contract for cancellable asynchronous conversion of an XML byte array into another byte array.
 */
namespace Jallavan.Application;

public interface IInvoicePreviewTransport
{
    Task<byte[]> RenderAsync(byte[] xml, CancellationToken ct);
}
