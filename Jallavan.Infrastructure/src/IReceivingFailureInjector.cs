/*
 * Names nine receiving points, AFTER_DRAFT_IMPORT (0) through AFTER_SEQUENCE (8). It also declares
 * HitAsync, an awaitable hook that receives one point and a cancellation token.
 */
namespace Jallavan.Infrastructure;

public enum ReceivingFailurePoint
{
    AFTER_DRAFT_IMPORT,
    AFTER_RECEIVING_HEADER,
    AFTER_RECEIVING_LINES,
    AFTER_PO_ALLOCATION,
    AFTER_LOTS,
    AFTER_INVENTORY,
    AFTER_LOT_AUTHORITY,
    BEFORE_DRAFT_FINALIZED,
    AFTER_SEQUENCE
}

public interface IReceivingFailureInjector
{
    Task HitAsync(ReceivingFailurePoint point, CancellationToken cancellationToken);
}
