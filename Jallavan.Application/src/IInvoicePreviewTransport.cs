/*
 * Declares a transport that renders invoice XML bytes and returns the result as a byte array.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Buffers;
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IInvoicePreviewTransport
{
    Task<byte[]> RenderAsync(byte[] xml, CancellationToken ct);
}
