/*
 * Declares a two-step reconciliation: preview a command, then apply the same command type along
 * with a confirmed fingerprint string.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface ITesterWooCatalogReconciliationService
{
    Task<TesterWooCatalogReconciliationPreview> PreviewAsync(ReconcileTesterWooCatalogCommand command, CancellationToken ct = default);
    Task<TesterWooCatalogReconciliationResult> ApplyAsync(ReconcileTesterWooCatalogCommand command, string confirmedFingerprint, CancellationToken ct = default);
}
