namespace Jallavan.Infrastructure;

/// <summary>
/// Materializes the primary receipt of a committed sale; the operation id makes a retry return the
/// stored receipt.
/// </summary>
public sealed record CreateReceiptCommand(Guid TenantId, Guid StoreId, Guid TerminalId, Guid SaleId, Guid OperationId, string Actor);
