/*
 * Declares a writer that records global catalogue product and barcode changes under an operation
 * id. Also declares a distribution service that captures a cutover sequence, ensures a per-tenant
 * checkpoint at that sequence and converges one tenant in batches.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IGlobalCatalogueChangeWriter
{
    Task<GlobalCatalogueChange> RecordProductAsync(Guid globalProductId, Guid operationId, CancellationToken cancellationToken = default);
    Task<GlobalCatalogueChange> RecordBarcodeAsync(Guid globalBarcodeId, Guid operationId, CancellationToken cancellationToken = default);
    Task<GlobalCatalogueChange> UpdateProductAsync(GlobalCatalogueProductUpdate command, CancellationToken cancellationToken = default);
}

public interface IGlobalTenantCatalogueDistributionService
{
    Task<long> CaptureCutoverAsync(CancellationToken cancellationToken = default);
    Task EnsureCheckpointAsync(Guid tenantId, long cutoverSequence, CancellationToken cancellationToken = default);
    /// <summary>
    /// Batch size defaults to 100 when the caller omits it.
    /// </summary>
    Task<GlobalCatalogueDistributionResult> ConvergeAsync(Guid tenantId, int batchSize = 100, CancellationToken cancellationToken = default);
}
