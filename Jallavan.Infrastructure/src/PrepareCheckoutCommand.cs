/*
 * Checkout request for one terminal's cart, carrying an operation id and the expected cart
 * version.
 */
namespace Jallavan.Infrastructure;
public sealed record PrepareCheckoutCommand(Guid TenantId, Guid StoreId, Guid TerminalId, Guid CartId, Domain.PaymentMethod Method, Guid OperationId, long ExpectedCartVersion);
