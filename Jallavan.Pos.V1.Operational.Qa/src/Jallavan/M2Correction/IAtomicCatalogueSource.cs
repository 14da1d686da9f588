/*
 * Contract capturing a read-only list of rows for a reader scope in one asynchronous, cancellable
 * call.
 */
namespace Jallavan.M2Correction;

public interface IAtomicCatalogueSource
{
    Task<IReadOnlyList<Row>> CaptureAsync(ReaderScope scope, CancellationToken cancellationToken);
}
