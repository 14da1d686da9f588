/*
 * Plans and then applies a seed import into the global catalogue, which no tenant owns. PlanAsync
 * matches each seed candidate to an existing global product by barcode and equivalent fields, and
 * fills the report's planned counts. ImportAsync takes that plan unchanged, so products are not
 * matched again. It checks the report gate, claims a batch keyed by file checksum and parser
 * version, and writes products, barcodes, observations, seed records and catalogue changes in one
 * transaction. Both methods require a context with no tenant scope.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Needs a FoundationDbContext whose TenantId is Guid.Empty; both public methods check this before
/// reading data.
/// </summary>
public sealed class EfCatalogSeedImporter(FoundationDbContext db)
{
    /// <summary>
    /// Builds the plan without writing: a candidate reuses the first global product that shares its
    /// barcode and passes Equivalent, otherwise it gets a null id and is planned for creation.
    /// </summary>
    public async Task<CatalogImportPlan> PlanAsync(CatalogSeedPlan seed, CancellationToken cancellationToken = default)
    {
        EnsureGlobalScope();
        var values = seed.Candidates.Select(x => x.Barcode).ToArray();
        // All candidate barcodes load in one query and their products in a second, so the loop
        // below matches in memory.
        var barcodes = await db.GlobalBarcodes.Where(x => values.Contains(x.Value)).ToListAsync(cancellationToken);
        var productIds = barcodes.Select(x => x.GlobalProductId).Distinct().ToArray();
        var products = await db.GlobalProducts.Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var actions = new List<CatalogImportAction>();
        foreach (var candidate in seed.Candidates)
        {
            // A barcode whose product differs in any compared field is skipped; when none qualify,
            // FirstOrDefault yields null and the candidate plans a new product.
            var product = barcodes.Where(x => x.Value == candidate.Barcode).Select(x => products[x.GlobalProductId]).FirstOrDefault(x => Equivalent(x, candidate));
            actions.Add(new CatalogImportAction(candidate, product?.Id));
        }
        // The plan's report carries what the import will do: products created and reused, and the
        // observations each candidate yields.
        var report = seed.Report with
        {
            GlobalProductsPlannedForCreation = actions.Count(x => x.ExistingGlobalProductId is null),
            ExistingGlobalProductsPlannedForReuse = actions.Count(x => x.ExistingGlobalProductId is not null),
            ObservationsPlanned = actions.Sum(x => ObservationCount(x.Candidate))
        };
        return new CatalogImportPlan(seed, actions, report);
    }

    /// <summary>
    /// Imports a planned seed once per source file and parser version: global products and their
    /// unit barcodes are created for new candidates, every candidate records its field observations
    /// and a seed record, new products and barcodes are published as global catalogue changes for
    /// the tenants to converge, and the batch is completed with its counts, all in one transaction.
    /// A completed batch for the same file and parser answers as already imported; a failed one
    /// restarts.
    /// </summary>
    public async Task<CatalogImportResult> ImportAsync(CatalogImportPlan plan, CancellationToken cancellationToken = default)
    {
        EnsureGlobalScope();
        // The gate runs before the transaction opens, so a report with errors or tenant-level
        // values never creates a batch.
        ValidateGate(plan.Report);
        // The batch key hashes the source file's checksum with the parser version, so the same file
        // read by another parser gets its own batch.
        var batchKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(plan.Report.Sha256.ToUpperInvariant() + ":" + plan.Seed.ParserVersion)));
        // Everything up to the final save shares this transaction, so a failure leaves no partial
        // products and no half-written batch.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var source = await db.GlobalDataSources.FirstOrDefaultAsync(x => x.Code == plan.Seed.SourceCode, cancellationToken);
        // An unknown source code creates a data source whose code and name are both that code.
        if (source is null) { source = new GlobalDataSource(plan.Seed.SourceCode, plan.Seed.SourceCode); db.GlobalDataSources.Add(source); }
        var batch = await db.GlobalCatalogImportBatches.FirstOrDefaultAsync(x => x.BatchKey == batchKey, cancellationToken);
        // Importing a completed file and parser pair again writes nothing and answers as already
        // imported, with zero counts.
        if (batch is not null && batch.Status == CatalogImportStatus.COMPLETED)
        {
            await tx.CommitAsync(cancellationToken);
            return new CatalogImportResult(batch.Id, true, 0, 0, 0, 0, 0, plan.Report);
        }
        if (batch is not null && batch.Status == CatalogImportStatus.RUNNING) throw new InvalidOperationException("IMPORT_ALREADY_RUNNING");
        // A new key gets a fresh batch; an existing batch that is neither completed nor running is
        // restarted and reused.
        if (batch is null) { batch = new GlobalCatalogImportBatch(source, batchKey, plan.Report.Sha256, plan.Seed.ParserVersion, plan.Report.DatasetReference, now); db.GlobalCatalogImportBatches.Add(batch); }
        else batch.Restart(now);
        // Saving the batch first surfaces a unique-key clash with a concurrent importer
        // (PostgreSQL 23505) before any product work.
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            // A concurrent import saved the same batch key first.
            throw new InvalidOperationException("IMPORT_ALREADY_RUNNING", ex);
        }
        var existingIds = plan.Actions.Where(x => x.ExistingGlobalProductId.HasValue).Select(x => x.ExistingGlobalProductId!.Value).ToArray();
        // Reused products load once; if one named by the plan no longer exists, the dictionary
        // lookup below throws and the transaction rolls back.
        var existingProducts = await db.GlobalProducts.Where(x => existingIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        int created = 0, reused = 0, barcodes = 0, observations = 0, records = 0;
        foreach (var action in plan.Actions)
        {
            var c = action.Candidate;
            GlobalProduct product;
            if (action.ExistingGlobalProductId is { } existing) { product = existingProducts[existing]; reused++; }
            else
            {
                // Blank brand and manufacturer are stored as null rather than empty text.
                product = new GlobalProduct(c.Name, c.Amount, c.Unit, Optional(c.Brand), Optional(c.Manufacturer), c.DrsSuggested, c.AgeRestrictionSuggested);
                var barcode = new GlobalBarcode(product, c.Barcode);
                db.GlobalProducts.Add(product); db.GlobalBarcodes.Add(barcode);
                // Each new product yields two change rows, product then barcode, both stamped with
                // the product's version and given operation ids derived from batch, product and
                // purpose.
                db.GlobalCatalogueChanges.Add(new GlobalCatalogueChange(GlobalCatalogueChangeKind.PRODUCT_UPSERT, product.Id, product.Version,
                    JsonSerializer.Serialize(new { product.Id, product.CanonicalName, product.Amount, product.Unit, product.Brand, product.Manufacturer, product.DrsSuggested, product.AgeRestrictionSuggested, product.Confidence, product.Verification, product.Status, product.Version }),
                    DistributionOperation(batch.Id, product.Id, "PRODUCT"), now));
                db.GlobalCatalogueChanges.Add(new GlobalCatalogueChange(GlobalCatalogueChangeKind.BARCODE_UPSERT, product.Id, product.Version,
                    JsonSerializer.Serialize(new { barcode.Id, barcode.GlobalProductId, barcode.Value, barcode.Type, barcode.Multiplier, barcode.Status }),
                    DistributionOperation(batch.Id, product.Id, "BARCODE"), now));
                created++; barcodes++;
            }
            // Each source row that agreed on the candidate supports its observations.
            var provenance = $"{plan.Seed.SourceCode}:rows {RowReferences(c.SourceRows)}";
            var support = Math.Max(1, c.SourceRows.Count);
            var rows = new List<GlobalProductObservation>
            {
                GlobalProductObservation.Text(product, source, GlobalObservedField.NAME, c.Name, provenance, 0.5m, VerificationState.UNVERIFIED, support, now),
                GlobalProductObservation.Decimal(product, source, GlobalObservedField.AMOUNT, c.Amount, provenance, 0.5m, VerificationState.UNVERIFIED, support, now),
                GlobalProductObservation.Text(product, source, GlobalObservedField.UNIT, c.Unit, provenance, 0.5m, VerificationState.UNVERIFIED, support, now)
            };
            // Optional fields add observations only when present, the same rule ObservationCount
            // applies to the plan's ObservationsPlanned.
            if (Optional(c.Brand) is { } brand) rows.Add(GlobalProductObservation.Text(product, source, GlobalObservedField.BRAND, brand, provenance, 0.5m, VerificationState.UNVERIFIED, support, now));
            if (Optional(c.Manufacturer) is { } maker) rows.Add(GlobalProductObservation.Text(product, source, GlobalObservedField.MANUFACTURER, maker, provenance, 0.5m, VerificationState.UNVERIFIED, support, now));
            if (c.DrsSuggested is { } drs) rows.Add(GlobalProductObservation.Boolean(product, source, GlobalObservedField.DRS_APPLICABLE, drs, provenance, 0.5m, VerificationState.UNVERIFIED, support, now));
            if (c.AgeRestrictionSuggested is { } age) rows.Add(GlobalProductObservation.Boolean(product, source, GlobalObservedField.AGE_RESTRICTED, age, provenance, 0.5m, VerificationState.UNVERIFIED, support, now));
            db.GlobalProductObservations.AddRange(rows); observations += rows.Count;
            // A seed record is written for reused and new products alike, with raw source names
            // joined by " | " and the row ranges.
            db.GlobalCatalogSeedRecords.Add(new GlobalCatalogSeedRecord(batch, product, c.NormalizedRecordHash, c.Barcode, string.Join(" | ", c.RawSourceNames),
                RowReferences(c.SourceRows), support, c.SourceClassification, c.ConflictState));
            records++;
        }
        // Row counts come from the plan report, while created, reused and observation counts are
        // those tallied by this run.
        batch.Complete(plan.Report.TotalSourceRows, plan.Report.SuccessfullyParsedRows, plan.Report.RejectedRows, created, reused, observations,
            plan.Report.ConflictingBarcodeGroups, now);
        // One save writes every product, barcode, observation, seed record and change together
        // with the completed batch, just before the commit.
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new CatalogImportResult(batch.Id, false, created, reused, barcodes, observations, records, plan.Report);
    }

    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Names, units, brands and manufacturers compare after NormalizeForComparison; amount and both
    /// suggested flags must be exactly equal, and two nulls count as equal.
    /// </summary>
    private static bool Equivalent(GlobalProduct product, CatalogSeedCandidate candidate)
        => CatalogSeedParser.NormalizeForComparison(product.CanonicalName) == CatalogSeedParser.NormalizeForComparison(candidate.Name)
            && product.Amount == candidate.Amount && CatalogSeedParser.NormalizeForComparison(product.Unit) == CatalogSeedParser.NormalizeForComparison(candidate.Unit)
            && CatalogSeedParser.NormalizeForComparison(product.Brand) == CatalogSeedParser.NormalizeForComparison(candidate.Brand)
            && CatalogSeedParser.NormalizeForComparison(product.Manufacturer) == CatalogSeedParser.NormalizeForComparison(candidate.Manufacturer)
            && product.DrsSuggested == candidate.DrsSuggested && product.AgeRestrictionSuggested == candidate.AgeRestrictionSuggested;

    /// <summary>
    /// Name, amount and unit always count, plus one for each optional field present; a candidate
    /// with a brand and a DRS flag but no manufacturer or age flag counts 5.
    /// </summary>
    private static int ObservationCount(CatalogSeedCandidate c) => 3 + (Optional(c.Brand) is null ? 0 : 1) + (Optional(c.Manufacturer) is null ? 0 : 1) + (c.DrsSuggested is null ? 0 : 1) + (c.AgeRestrictionSuggested is null ? 0 : 1);
    /// <summary>
    /// Collapses runs of consecutive row numbers in input order: [3,4,5,9] gives "3-5,9" and [5,4]
    /// gives "5,4", because only a step of +1 extends a range. Needs at least one row.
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
    /// Takes the first 16 bytes of a SHA-256 over batch id, product id and purpose, so one
    /// product's product and barcode changes get distinct, repeatable ids.
    /// </summary>
    private static Guid DistributionOperation(Guid batchId, Guid productId, string purpose)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(batchId.ToString("N") + productId.ToString("N") + purpose));
        return new Guid(hash.AsSpan(0, 16));
    }

    private static void ValidateGate(CatalogDryRunReport report)
    {
        // Only global catalogue data may be imported, so any report error or any planned tenant
        // product, price, cost or stock value blocks the import.
        if (report.Errors.Count > 0 || report.TenantProductsToCreate != 0 || report.SellingPricesToImport != 0 || report.PurchaseCostsToImport != 0 || report.StockValuesToImport != 0) throw new InvalidOperationException("Catalog import gate failed.");
    }
    /// <summary>
    /// An empty TenantId marks the unscoped context that global catalogue writes need.
    /// </summary>
    private void EnsureGlobalScope() { if (db.TenantId != Guid.Empty) throw new UnauthorizedAccessException("Catalog seed import requires privileged unscoped context."); }
}
