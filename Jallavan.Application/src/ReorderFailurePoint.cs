/*
 * Lists reorder failure points after the policy, advisory, draft header, participation and
 * acknowledgement writes.
 */
namespace Jallavan.Application;

public enum ReorderFailurePoint
{
    AFTER_POLICY_WRITE,
    AFTER_ADVISORY_WRITE,
    AFTER_ADVISORY_OBSOLETE,
    AFTER_PO_DRAFT_HEADER,
    AFTER_PARTICIPATION_WRITE,
    AFTER_ACKNOWLEDGEMENT_WRITE
}
