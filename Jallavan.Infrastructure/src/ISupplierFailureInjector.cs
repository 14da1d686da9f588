/*
 * Names five supplier points, AFTER_SUPPLIER_WRITE (0) through AFTER_REVIEW_DECISION (4), and
 * declares HitAsync, which receives one of them with a cancellation token.
 */
namespace Jallavan.Infrastructure;

public enum SupplierFailurePoint
{
    AFTER_SUPPLIER_WRITE,
    AFTER_MAPPING_WRITE,
    AFTER_OLD_MAPPING_RETIRED,
    AFTER_PREFERRED_CLEARED,
    AFTER_REVIEW_DECISION
}

public interface ISupplierFailureInjector {
    Task HitAsync(SupplierFailurePoint point, CancellationToken cancellationToken);
}
