/*
 * Declares one awaitable hook, HitAsync, which callers invoke with AFTER_BARCODE_REPLACEMENT, the
 * enum's only point.
 */
namespace Jallavan.Infrastructure;

public enum AdvancedProductFailurePoint
{
    AFTER_BARCODE_REPLACEMENT
}

public interface IAdvancedProductFailureInjector
{
    Task HitAsync(AdvancedProductFailurePoint point, CancellationToken cancellationToken);
}
