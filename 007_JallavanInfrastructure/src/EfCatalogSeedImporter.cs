using Microsoft.EntityFrameworkCore;
using Npgsql;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfCatalogSeedImporter(FoundationDbContext db)
{
    public async Task<CatalogImportPlan> PlanAsync(CatalogSeedPlan seed, CancellationToken cancellationToken = default)
    {
        EnsureGlobalScope();
        var values = seed.Candidates.Select(x => x.Barcode).ToArray();
        var barcodes = await db.GlobalBarcodes.Where(x => values.Contains(x.Value)).ToListAsync(cancellationToken);
        var productIds = barcodes.Select(x => x.GlobalProductId).Distinct().ToArray();
        var products = await db.GlobalProducts.Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var actions = new List<CatalogImportAction>();
        foreach (var candidate in seed.Candidates)
        {
            // A candidate maps to an existing product only when one of its barcode's products
            // matches every compared field; otherwise it gets null and is created on import.
            var product = barcodes.Where(x => x.Value == candidate.Barcode).Select(x => products[x.GlobalProductId]).FirstOrDefault(x => Equivalent(x, candidate));
            actions.Add(new CatalogImportAction(candidate, product?.Id));
        }
        return new CatalogImportPlan(seed.PlanChecksum, DateTimeOffset.UtcNow, seed.Source, seed.Format, seed.InputChecksum, seed.CountMonth, actions, seed.Errors);
    }

    public async Task<CatalogImportResult> ImportAsync(CatalogImportPlan plan, CancellationToken cancellationToken = default)
    {
        EnsureGlobalScope();
        ValidateGate(plan.Report);
        // The batch key joins the input and plan checksums, so the same file with a different plan
        // gets its own batch.
        var batchKey = plan.InputChecksum + ":" + plan.PlanChecksum;
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // The data source is found by its raw type, but a new one is stored with the trimmed type.
        var source = await db.GlobalDataSources.FirstOrDefaultAsync(x => x.SourceType == plan.Source, cancellationToken) ?? new GlobalDataSource { SourceType = plan.Source.Trim(), Owner = "Apoteket", ChecksumAtAcquisition = plan.InputChecksum };
        if (db.Entry(source).State == EntityState.Detached) db.GlobalDataSources.Add(source);
        var batch = await db.GlobalCatalogImportBatches.FirstOrDefaultAsync(x => x.CanonicalEvidenceChecksum == batchKey, cancellationToken)
            ?? new GlobalCatalogImportBatch { SourceId = source.Id, Checksum = plan.InputChecksum, CanonicalEvidenceChecksum = batchKey, ParserVersion = "catalog-v1", ActorReference = "system:integration" };
        if (db.Entry(batch).State == EntityState.Detached) db.GlobalCatalogImportBatches.Add(batch);
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            // After a unique-key clash, detaches every tracked entry except the batch and source
            // so the retried read is not mixed with unsaved rows.
            db.ChangeTracker.Entries().Where(x => x.Entity != batch && x.Entity != source).ToList().ForEach(x => x.State = EntityState.Detached);
            // A concurrent import saved the same batch key first, so the stored batch is reloaded
            // and its status decides what happens next.
            batch = await db.GlobalCatalogImportBatches.EfSingleAsync(x => x.CanonicalEvidenceChecksum == batchKey, cancellationToken);
        }
        // A batch already marked Valid or Accepted makes a repeat call a no-op that reports zero
        // counts.
        if (batch.BusinessStatus is ImportBusinessStatus.Valid or ImportBusinessStatus.Accepted) { await tx.CommitAsync(cancellationToken); return new CatalogImportResult(batch.Id, 0, 0, 0, 0); }
        // Batches needing correction or structurally rejected can only proceed through a newly
        // built plan.
        if (batch.BusinessStatus is ImportBusinessStatus.CorrectionRequired or ImportBusinessStatus.StructuralRejected) throw new InvalidOperationException("IMPORT_REQUIRES_CORRECTED_PLAN");
        var existingIds = plan.Actions.Where(x => x.ExistingGlobalProductId.HasValue).Select(x => x.ExistingGlobalProductId!.Value).ToArray();
        var existingProducts = await db.GlobalProducts.Where(x => existingIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var created = plan.Actions.Count(x => !x.ExistingGlobalProductId.HasValue); var skipped = plan.Report.SkippedRowCount; var observations = plan.Actions.Sum(x => ObservationCount(x.Candidate));
        foreach (var action in plan.Actions)
        {
            var product = action.ExistingGlobalProductId is null ? new GlobalProduct
            {
                ProductKind = action.Candidate.EmittedKind, CanonicalName = action.Candidate.Name, Amount = action.Candidate.Amount, Unit = action.Candidate.Unit,
                Brand = action.Candidate.Brand, Manufacturer = action.Candidate.Manufacturer, DrsSuggested = action.Candidate.DrsSuggested, AgeRestrictionSuggested = action.Candidate.AgeRestrictionSuggested, ReviewState = GlobalProductReviewState.Unknown
            } : existingProducts[action.ExistingGlobalProductId.Value];
            if (action.ExistingGlobalProductId is null)
            {
                db.GlobalProducts.Add(product);
                // The new product's Id is read here, before saving, and used as the barcode's
                // foreign key.
                db.GlobalBarcodes.Add(new GlobalBarcode { GlobalProductId = product.Id, Value = action.Candidate.Barcode, Kind = BarcodeKind.Article, State = BarcodeState.Unverified });
            }
            var evidence = action.Candidate;
            db.ImportObservations.Add(new ImportObservation { BatchId = batch.Id, SourceId = source.Id, GlobalProductId = product.Id, Barcode = evidence.Barcode, SourceRowChecksum = evidence.SourceRowChecksum, RowIdentity = evidence.RowIdentity, SourceRows = RowReferences(evidence.SourceRows), NormalizedName = evidence.Name, Amount = evidence.Amount, Unit = evidence.Unit, Brand = evidence.Brand, Manufacturer = evidence.Manufacturer, DrsSuggested = evidence.DrsSuggested, AgeRestrictionSuggested = evidence.AgeRestrictionSuggested, StockBalance = evidence.StockBalance, StockValue = evidence.StockValue, EvidenceClassification = evidence.Classification, CountMonth = evidence.CountMonth == null ? null : new DateOnly(evidence.CountMonth.Value.Year, evidence.CountMonth.Value.Month, 1) });
        }
        foreach (var error in plan.Errors) db.GlobalCatalogImportErrors.Add(new GlobalCatalogImportError { BatchId = batch.Id, RowNumber = error.RowNumber, SourceChecksum = error.SourceChecksum, RowIdentity = error.RowIdentity, Classification = error.Classification, Reason = error.Reason });
        // Any required decision leaves the batch at DecisionRequired instead of Valid.
        batch.BusinessStatus = plan.Report.RequiredDecisions.Count > 0 ? ImportBusinessStatus.DecisionRequired : ImportBusinessStatus.Valid;
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // The third count adds skipped and duplicate rows, so it is never below the skipped count.
        return new CatalogImportResult(batch.Id, created, skipped, plan.Report.SkippedRowCount + plan.Report.DuplicateRowCount, observations);
    }

    private static bool Equivalent(GlobalProduct product, CatalogSeedCandidate candidate)
        => CatalogSeedParser.NormalizeForComparison(product.CanonicalName) == CatalogSeedParser.NormalizeForComparison(candidate.Name)
            && product.Amount == candidate.Amount && CatalogSeedParser.NormalizeForComparison(product.Unit) == CatalogSeedParser.NormalizeForComparison(candidate.Unit)
            && CatalogSeedParser.NormalizeForComparison(product.Brand) == CatalogSeedParser.NormalizeForComparison(candidate.Brand)
            && CatalogSeedParser.NormalizeForComparison(product.Manufacturer) == CatalogSeedParser.NormalizeForComparison(candidate.Manufacturer)
            && product.DrsSuggested == candidate.DrsSuggested && product.AgeRestrictionSuggested == candidate.AgeRestrictionSuggested;

    /// <summary>
    /// Three fields are always counted, plus one for each optional field that is present; a
    /// candidate with only a brand gives 4.
    /// </summary>
    private static int ObservationCount(CatalogSeedCandidate c) => 3 + (c.Brand is null ? 0 : 1) + (c.Manufacturer is null ? 0 : 1) + (c.DrsSuggested is null ? 0 : 1) + (c.AgeRestrictionSuggested is null ? 0 : 1);
    /// <summary>
    /// Collapses consecutive row numbers into ranges, so 3,4,5,8 becomes "3-5,8". Rows are expected
    /// sorted and non-empty, because rows[0] throws on an empty list.
    /// </summary>
    private static string RowReferences(IReadOnlyList<int> rows)
    {
        var ranges = new List<string>();
        var start = rows[0]; var end = start;
        foreach (var row in rows.Skip(1))
        {
            if (row == end + 1) end = row;
            else { ranges.Add(start == end ? start.ToString() : $"{start}-{end}"); start = end = row; }
        }
        ranges.Add(start == end ? start.ToString() : $"{start}-{end}");
        return string.Join(',', ranges);
    }
    /// <summary>
    /// Derives the same Guid every time for a given batch, product and purpose by taking the first
    /// 16 bytes of a SHA-256 hash.
    /// </summary>
    private static Guid DistributionOperation(Guid batchId, Guid productId, string purpose)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(batchId.ToString("N") + productId.ToString("N") + purpose));
        return new Guid(hash.AsSpan(0, 16));
    }

    private static void ValidateGate(CatalogDryRunReport report)
    {
        // Only error-free plans that create no tenant products and import no prices, costs or
        // stock values pass.
        if (report.Errors.Count > 0 || report.TenantProductsToCreate != 0 || report.SellingPricesToImport != 0 || report.PurchaseCostsToImport != 0 || report.StockValuesToImport != 0) throw new InvalidOperationException("Catalog import gate failed.");
    }
    /// <summary>
    /// An empty tenant id marks the unscoped context this import requires.
    /// </summary>
    private void EnsureGlobalScope() { if (db.TenantId != Guid.Empty) throw new UnauthorizedAccessException("Catalog seed import requires privileged unscoped context."); }
}
