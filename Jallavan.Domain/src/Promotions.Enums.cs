/*
 * Declares promotion status, reservation status and eleven mutation kinds, including reserve,
 * release and consume steps and a rejected quota edit.
 */
namespace Jallavan.Domain;

public enum PromotionStatus { DRAFT, ACTIVE, PAUSED, ENDED, CANCELLED }
public enum PromotionReservationStatus { ACTIVE, CONSUMED, RELEASED, EXPIRED }
public enum PromotionMutationKind
{
    CREATED,
    ACTIVATED,
    CHANGED,
    PAUSED,
    ENDED,
    RESERVE,
    PARTIAL_RESERVE,
    RELEASE,
    EXPIRE,
    CONSUME,
    QUOTA_EDIT_REJECTED
}
