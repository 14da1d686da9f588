/*
 * Carries one stock adjustment request, tagged with an operation id.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PosInventoryAdjustment(Guid ProductId,string Direction,decimal Quantity,string Reason,string Note,Guid OperationId);
