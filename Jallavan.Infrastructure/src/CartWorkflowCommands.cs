/*
 * Immutable records holding the inputs for creating a cart and for scanning a barcode into one.
 */
namespace Jallavan.Infrastructure;

/// <summary>
/// OperatorReference is optional and is null when the caller leaves it out.
/// </summary>
public sealed record CreateCartCommand(Guid TenantId, Guid StoreId, Guid TerminalId, Guid OperationId, string? OperatorReference = null);
public sealed record ScanCartCommand(Guid TenantId, Guid CartId, string Barcode, Guid OperationId, long ExpectedCartVersion);
