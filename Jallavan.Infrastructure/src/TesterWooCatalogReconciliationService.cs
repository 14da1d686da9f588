/*
 * Reconciles a Woo webshop's product list with active Central products by matching each Woo SKU
 * exactly against active barcode values. PreviewAsync and ApplyAsync both rebuild the same plan
 * through Plan, which pages through the Woo catalog with ReadWoo, classifies each row, and hashes
 * the inputs and matches into a fingerprint. The caller previews first, then passes that
 * fingerprint to ApplyAsync, which refuses to write if the recomputed plan differs. ApplyAsync
 * writes mappings, case proposals, an event, flow evidence and a settlement assert in one
 * transaction, with every id derived from the operation id through Child.
 */
namespace Jallavan.Infrastructure;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

public sealed class TesterWooCatalogReconciliationService(FoundationDbContext db, HttpClient client, ICommerceCredentialMaterialProvider secrets) : ITesterWooCatalogReconciliationService
{
    /// <summary>
    /// Writes nothing; the returned fingerprint is what ApplyAsync later demands as confirmation.
    /// </summary>
    public async Task<TesterWooCatalogReconciliationPreview> PreviewAsync(ReconcileTesterWooCatalogCommand command, CancellationToken ct = default)
    { var plan = await Plan(command, ct); return new(plan.Fingerprint, plan.WooCount, plan.Links.Count, plan.AlreadyLinked, plan.Unmatched, plan.Conflicts.Count, false, false); }

    public async Task<TesterWooCatalogReconciliationResult> ApplyAsync(ReconcileTesterWooCatalogCommand command, string confirmedFingerprint, CancellationToken ct = default)
    {
        // The plan is rebuilt from a fresh Woo read, not taken from the preview, so the
        // fingerprint check below compares live state with what was confirmed.
        var plan = await Plan(command, ct);
        // Any change in Woo ids or SKUs, in the match results, or in the command fields changes
        // the hash and rejects the apply.
        if (!string.Equals(plan.Fingerprint, confirmedFingerprint, StringComparison.Ordinal)) throw new InvalidOperationException("TESTER_WOO_RECONCILIATION_PREVIEW_STALE");
        // All or nothing: a single conflict blocks every link in the plan.
        if (plan.Conflicts.Count > 0) throw new InvalidOperationException("TESTER_WOO_RECONCILIATION_HAS_CONFLICTS");
        // The active-product check is repeated after planning, so a linked product deactivated
        // after Plan ran also blocks the write.
        if (plan.Links.Count > 0 && (await db.Products.AsNoTracking().Where(x => x.Status == ProductStatus.ACTIVE).Select(x => x.Id).ToListAsync(ct)).ToHashSet() is var active && plan.Links.Any(x => !active.Contains(x.ProductId))) throw new InvalidOperationException("TESTER_WOO_RECONCILIATION_ACTIVE_PRODUCT_DRIFT");
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The run of this operation: a completed run with the confirmed fingerprint is a replay and
        // returns without writing again; a run with another fingerprint refuses the operation id.
        var channel = await db.CommerceChannels.SingleAsync(x => x.Id == command.ChannelId, ct);
        var previous = await db.CommerceBootstrapRuns.AsNoTracking().SingleOrDefaultAsync(x => x.ChannelId == command.ChannelId && x.OperationId == command.OperationId, ct);
        if (previous is not null) return previous.PlanFingerprint == plan.Fingerprint && previous.State == CommerceBootstrapState.COMPLETED ? new(plan.Fingerprint, plan.WooCount, plan.Links.Count, plan.AlreadyLinked, plan.Unmatched, plan.Conflicts.Count, true) : throw new InvalidOperationException("TESTER_WOO_RECONCILIATION_OPERATION_MISMATCH");
        // Storing the run under this operation id is what makes a later call with the same id
        // reach the replay check above.
        var run = new CommerceBootstrapRun(channel, plan.Fingerprint, false, command.OperationId); db.CommerceBootstrapRuns.Add(run);
        // Loads tracked products for the links; a product missing here makes the indexer in the
        // loop throw before anything is saved.
        var products = await db.Products.Where(x => plan.Links.Select(y => y.ProductId).Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        foreach (var item in plan.Links)
        {
            // Mapping and case ids come from the operation id plus the Woo id, so the same
            // operation always derives the same ids.
            db.CommerceProductMappings.Add(new(channel, products[item.ProductId], item.ExternalProductId, null, item.Sku, Child(command.OperationId, "mapping:" + item.ExternalProductId)));
            db.InventoryReconciliationCaseProposals.Add(new(Child(command.OperationId, "case:" + item.ExternalProductId), command.TenantId, command.ChannelId, run.Id, item.ProductId, "SKU_EAN_CATALOG_LINK", item.Sku, 0, 0, "EQUAL", "Tester preview read the exact Woo SKU/EAN and linked one active Central row.", command.Actor));
        }
        db.Events.Add(new(Child(command.OperationId, "event:completed"), nameof(TesterWooCatalogReconciliationCompleted), command.ChannelId, new { operationId = command.OperationId, links = plan.Links.Count, unmatched = plan.Unmatched, alreadyLinked = plan.AlreadyLinked, fingerprint = plan.Fingerprint, runId = run.Id }, command.Actor));
        var evidence = new CommerceFlowEvidence(command.TenantId);
        var gate = new CentralRemoteDataAqGate(command.TenantId);
        var started = DateTimeOffset.UtcNow;
        // Each step gets a start record and a commit record, whose input and output ids are
        // derived from the operation id and the step name; both commits share the same start time.
        foreach (var step in new[] { (CommerceFlowStep.ReadWooProducts, plan.WooCount.ToString("D")), (CommerceFlowStep.WriteCentralRows, plan.Links.Count.ToString("D")) })
        {
            var input = Child(command.OperationId, "input:" + step.Item1); var output = Child(command.OperationId, "output:" + step.Item1);
            db.CommerceFlowStepCommits.Add(evidence.StartStep(command.OperationId, (int)step.Item1, step.Item1.ToString(), input, command.Actor));
            db.CommerceFlowStepCommits.Add(evidence.Commit(command.OperationId, (int)step.Item1, step.Item1.ToString(), input, output, started, DateTimeOffset.UtcNow, command.Actor));
        }
        db.CommerceSettlementAsserts.Add(gate.Capture(command.OperationId, command.ChannelId, [], [], command.Actor));
        // Records the Woo row count and the conflict count, which is always zero at this point.
        run.Checkpoint(null, plan.WooCount, plan.Conflicts.Count);
        // If saving or committing throws, the transaction is disposed without a commit and the run
        // and all rows are rolled back.
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return new(plan.Fingerprint, plan.WooCount, plan.Links.Count, plan.AlreadyLinked, plan.Unmatched, plan.Conflicts.Count, false);
    }

    private async Task<PlanResult> Plan(ReconcileTesterWooCatalogCommand command, CancellationToken ct)
    {
        // The context's tenant must equal the command's tenant, so a command cannot plan against
        // another tenant's data.
        if (command.TenantId == Guid.Empty || command.ChannelId == Guid.Empty || command.OperationId == Guid.Empty || string.IsNullOrWhiteSpace(command.Actor) || db.TenantId != command.TenantId) throw new InvalidOperationException("TESTER_WOO_RECONCILIATION_PLAN_INVALID");
        var channel = await db.CommerceChannels.AsNoTracking().SingleAsync(x => x.Id == command.ChannelId && x.State == CommerceChannelState.ACTIVE, ct);
        var authority = JallavanEndpointAuthority.RequireTesterWebshop(new(channel.BaseUrl, UriKind.Absolute));
        var reference = await db.CommerceCredentialReferences.AsNoTracking().SingleAsync(x => x.ChannelId == channel.Id && x.State == CommerceCredentialState.ACTIVE, ct);
        // Only this one environment reference is accepted; any other stored reference blocks the
        // plan before a secret is read.
        if (reference.ApiSecretReference != "env:JALLAVAN_TESTER_WOO_API_CREDENTIAL") throw new InvalidOperationException("TESTER_WOO_SECRET_REFERENCE_BLOCKED");
        var material = await secrets.GetAsync(reference.ApiSecretReference, ct) ?? throw new InvalidOperationException("TESTER_WOO_CREDENTIAL_UNAVAILABLE");
        var woo = await ReadWoo(authority, material, ct);
        var barcodes = await db.Barcodes.AsNoTracking().Where(x => x.Status == RecordStatus.ACTIVE).Select(x => new { x.Value, x.ProductId }).ToListAsync(ct);
        var active = (await db.Products.AsNoTracking().Where(x => x.Status == ProductStatus.ACTIVE).Select(x => x.Id).ToListAsync(ct)).ToHashSet();
        var mappings = await db.CommerceProductMappings.AsNoTracking().Where(x => x.ChannelId == command.ChannelId && x.State == CommerceMappingState.ACTIVE).ToListAsync(ct);
        // Maps each barcode value to the distinct active products carrying it; barcodes of
        // inactive products are dropped. A value found on two active products A and B maps to [A,
        // B] and later becomes a conflict.
        var exact = barcodes.Where(x => active.Contains(x.ProductId)).GroupBy(x => x.Value, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Select(y => y.ProductId).Distinct().ToArray(), StringComparer.Ordinal);
        // Groups every non-blank SKU, not only duplicates; a group of one row is the normal case.
        var duplicateSkus = woo.Where(x => !string.IsNullOrWhiteSpace(x.Sku)).GroupBy(x => x.Sku, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.Ordinal);
        // Rows with a blank SKU are counted as unmatched up front and never enter the loop.
        var matched = new List<Link>(); var links = new List<Link>(); var conflicts = new List<Conflict>(); var linked = 0; var unmatched = woo.Count(x => string.IsNullOrWhiteSpace(x.Sku));
        // Ordinal key order keeps the conflict and link order stable between preview and apply.
        foreach (var item in duplicateSkus.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Every row that shares the SKU becomes a conflict, not just the extra ones.
            if (item.Value.Length != 1) { conflicts.AddRange(item.Value.Select(x => new Conflict(x.Id, x.Sku, "Duplicate Woo SKU/EAN prevents one-to-one reconciliation."))); continue; }
            var row = item.Value[0]; if (!exact.TryGetValue(item.Key, out var ids)) { unmatched++; continue; }
            if (ids.Length != 1) { conflicts.Add(new(row.Id, row.Sku, "SKU/EAN resolves to multiple active Central products.")); continue; }
            var productId = ids[0]; matched.Add(new(productId, row.Id, row.Sku));
            // An exact id, product and SKU match counts as already linked; it stays in matched for
            // the fingerprint but is not written again. Any partial overlap with an active mapping
            // is a conflict.
            if (mappings.SingleOrDefault(x => x.ExternalProductId == row.Id && x.ProductId == productId && x.Sku == row.Sku) is not null) linked++;
            else if (mappings.Any(x => x.ExternalProductId == row.Id || x.ProductId == productId || x.Sku == row.Sku)) conflicts.Add(new(row.Id, row.Sku, "Existing active Commerce mapping disagrees with exact Woo/Central identity."));
            else links.Add(new(productId, row.Id, row.Sku));
        }
        // Example: Woo row 7 with SKU "A" matched to product P adds "W|7|A" and later "L|7|P|A".
        // Conflicts and unmatched rows affect the hash only through their W lines.
        var source = string.Join('\n', woo.OrderBy(x => x.Id).Select(x => $"W|{x.Id}|{x.Sku}").Concat(matched.OrderBy(x => x.ExternalProductId).Select(x => $"L|{x.ExternalProductId}|{x.ProductId:D}|{x.Sku}")));
        // The prefix includes the operation id and actor, so the same catalog gives a different
        // lowercase SHA-256 hex fingerprint for another operation or actor.
        return new(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{command.TenantId:D}|{command.ChannelId:D}|{command.OperationId:D}|{command.Actor}\n{source}"))), woo.Count, links, linked, unmatched, conflicts);
    }

    private async Task<List<WooItem>> ReadWoo(Uri authority, CommerceCredentialMaterial material, CancellationToken ct)
    {
        // totalPages starts at 1, so at least one request is always made.
        var result = new List<WooItem>(); var page = 1; var totalPages = 1;
        do
        {
            // status=any asks for products in every status, at 100 per page.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(authority, $"wp-json/wc/v3/products?per_page=100&page={page}&status=any"));
            // WooCommerce Basic authentication with the consumer key and secret joined by a colon.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(material.ConsumerKey + ":" + material.ConsumerSecret)));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Example: a 401 response raises TESTER_WOO_HTTP_401 and aborts the whole plan.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"TESTER_WOO_HTTP_{(int)response.StatusCode}");
            // The page count is read only from the first response; a missing or unparsable header
            // means one page, and 0 is raised to 1. A header of 3 fetches pages 1, 2 and 3.
            if (page == 1 && response.Headers.TryGetValues("X-WP-TotalPages", out var values) && int.TryParse(values.SingleOrDefault(), out var parsed)) totalPages = Math.Max(1, parsed);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (document.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("TESTER_WOO_CATALOG_RESPONSE_INVALID");
            // id must be present and an int64 or parsing throws; a missing or null sku becomes "",
            // and values are trimmed.
            foreach (var item in document.RootElement.EnumerateArray()) result.Add(new(item.GetProperty("id").GetInt64(), item.TryGetProperty("sku", out var skuValue) ? skuValue.GetString()?.Trim() ?? "" : ""));
            page++;
        } while (page <= totalPages);
        return result;
    }

    /// <summary>
    /// Takes the first 16 bytes of SHA-256 over "root:discriminator", so the same operation id and
    /// discriminator always give the same Guid.
    /// </summary>
    private static Guid Child(Guid root, string discriminator) { var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{root:D}:{discriminator}")); return new(hash.AsSpan(0, 16)); }
    private sealed record WooItem(long Id, string Sku);
    private sealed record Link(Guid ProductId, long ExternalProductId, string Sku);
    private sealed record Conflict(long ExternalProductId, string Sku, string Reason);
    /// <summary>
    /// Links holds only new links; already-linked matches are counted in AlreadyLinked.
    /// </summary>
    private sealed record PlanResult(string Fingerprint, int WooCount, List<Link> Links, int AlreadyLinked, int Unmatched, List<Conflict> Conflicts);
}
