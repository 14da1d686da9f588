/*
 * Declares an asynchronous bootstrap of a tester product from a command.
 */
namespace Jallavan.Application;

public interface ITesterWooProductBootstrapper
{
    Task<BootstrapTesterWooProductResult> BootstrapAsync(BootstrapTesterWooProductCommand command, CancellationToken ct = default);
}
