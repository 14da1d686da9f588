/*
 * Immutable records that carry catalog seed data between stages: a parsed seed plan with its
 * candidates, rejected rows and dry-run report; an import plan whose actions pair candidates with
 * an optional existing global product id; and the counts from a finished import batch.
 */
namespace Jallavan.Application;

public sealed record CatalogSeedPlan(
    CatalogDryRunReport Report,
    IReadOnlyList<CatalogSeedCandidate> Candidates,
    IReadOnlyList<CatalogRejectedRow> Rejections,
    string ParserVersion,
    string SourceCode);

public sealed record CatalogImportAction(
    CatalogSeedCandidate Candidate,
    Guid? ExistingGlobalProductId);

public sealed record CatalogImportPlan(
    CatalogSeedPlan Seed,
    IReadOnlyList<CatalogImportAction> Actions,
    CatalogDryRunReport Report);

public sealed record CatalogImportResult(
    Guid BatchId,
    bool AlreadyImported,
    int ProductsCreated,
    int ProductsReused,
    int BarcodesCreated,
    int ObservationsCreated,
    int SeedRecordsCreated,
    CatalogDryRunReport DryRun);
