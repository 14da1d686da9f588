/*
 * Guards purchase-order actions by comparing the caller's PlatformRole against a minimum and
 * throwing UnauthorizedAccessException when it falls below, and defines the record holding a
 * reconciliation outcome.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public static class PurchaseOrderAuthorization
{
    public static void RequireStaff(PlatformRole role)
    {
        // The comparison uses PlatformRole's underlying numeric order, so any role with a value at
        // or above STAFF passes.
        if (role < PlatformRole.STAFF)
        {
            throw new UnauthorizedAccessException();
        }
    }

    public static void RequireManager(PlatformRole role)
    {
        if (role < PlatformRole.MANAGER)
        {
            throw new UnauthorizedAccessException("Manager role or above required.");
        }
    }
}

public sealed record PurchaseOrderReconciliation(
    PurchaseOrderReconciliationStatus Status,
    decimal Ordered,
    decimal Allocated,
    decimal Outstanding,
    IReadOnlyList<string> Findings);
