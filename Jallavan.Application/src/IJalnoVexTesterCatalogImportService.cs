/*
 * Declares an asynchronous tester catalogue import that turns a command into an import result.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IJalnoVexTesterCatalogImportService
{
    Task<JalnoVexTesterCatalogImportResult> ImportAsync(ImportJalnoVexTesterCatalogCommand command, CancellationToken ct = default);
}
