/*
 * Provisions a tester commerce channel for the current tenant inside one serializable transaction.
 * After validating the command, it either replays an earlier provisioning found by
 * ChannelOperationId or creates the channel, credential reference, bootstrap run and product
 * mappings together. A replay succeeds only when every stored value matches the command and the
 * stored run is COMPLETED with the same plan fingerprint; otherwise it throws. The result reports
 * the channel id, whether the call was a replay, and how many mappings are in place.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfTesterCommerceProvisioningService(FoundationDbContext db)
    : ITesterCommerceProvisioningService
{
    public async Task<TesterCommerceProvisioningResult> ProvisionAsync(
        ProvisionTesterCommerceCommand c,
        CancellationToken ct = default)
    {
        // The command's tenant must be non-empty and equal to the context's tenant, so a command
        // cannot write into another tenant's scope.
        if (c.TenantId == Guid.Empty || db.TenantId != c.TenantId) throw new UnauthorizedAccessException();
        JallavanEndpointAuthority.RequireTesterWebshop(new Uri(c.BaseUrl, UriKind.Absolute));
        // Operation ids must be non-empty and mapping ids must be distinct. For example, two
        // mappings sharing one OperationId give Distinct().Count() of 1 against Count of 2, so the
        // command throws.
        if (
            c.ChannelOperationId == Guid.Empty ||
            c.CredentialOperationId == Guid.Empty ||
            c.Mappings.Count == 0 ||
            c.Mappings.Any(x => x.OperationId == Guid.Empty) ||
            c.Mappings.Select(x => x.OperationId).Distinct().Count() != c.Mappings.Count)
            throw new InvalidOperationException("TESTER_COMMERCE_PLAN_INVALID");
        RequireSecretReference(c.ApiSecretReference, "JALLAVAN_TESTER_WOO_API_CREDENTIAL");
        RequireSecretReference(c.WebhookSecretReference, "JALLAVAN_TESTER_WOO_WEBHOOK_SECRET");
        // The fingerprint must be 64 hex characters in either case. It is lowercased on insert and
        // compared case-insensitively on replay.
        if (c.CredentialFingerprint.Length != 64 || !c.CredentialFingerprint.All(Uri.IsHexDigit))
            throw new InvalidOperationException("TESTER_COMMERCE_FINGERPRINT_INVALID");

        // Serializable isolation keeps two concurrent calls with the same ChannelOperationId from
        // both finding no channel and both committing an insert.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var existing = await db.CommerceChannels.SingleOrDefaultAsync(x => x.CreateOperationId == c.ChannelOperationId, ct);
        if (existing is not null)
        {
            var existingCredential = await db.CommerceCredentialReferences.SingleOrDefaultAsync(
                x => x.ChannelId == existing.Id && x.OperationId == c.CredentialOperationId, ct);
            var mappings = await db.CommerceProductMappings.AsNoTracking().Where(
                x => x.ChannelId == existing.Id && x.State == CommerceMappingState.ACTIVE).ToListAsync(ct);
            var run = await db.CommerceBootstrapRuns.AsNoTracking().SingleOrDefaultAsync(
                x => x.ChannelId == existing.Id && x.OperationId == c.CredentialOperationId, ct);
            // The plan fingerprint is recomputed from the command and must equal the one stored on
            // the bootstrap run, which is found by CredentialOperationId.
            var fingerprint = TesterCommercePlanFingerprint.Compute(c);
            // Each planned mapping must match an active stored mapping on all five fields. Planned
            // operation ids are distinct and the count check below requires equal counts, so the
            // active set must equal the plan exactly.
            var allPlannedMappingsExist = c.Mappings.All(plan => mappings.Any(x =>
                x.ProductId == plan.ProductId &&
                x.ExternalProductId == plan.ExternalProductId &&
                x.ExternalVariationId == plan.ExternalVariationId &&
                x.Sku == plan.Sku &&
                x.OperationId == plan.OperationId));
            if (
                existing.FulfilmentStoreId != c.FulfilmentStoreId ||
                existing.Key != c.Key || existing.Name != c.Name || existing.BaseUrl != c.BaseUrl ||
                existing.State != CommerceChannelState.ACTIVE ||
                existingCredential is null ||
                existingCredential.ApiSecretReference != c.ApiSecretReference ||
                existingCredential.WebhookSecretReference != c.WebhookSecretReference ||
                !string.Equals(existingCredential.Fingerprint, c.CredentialFingerprint, StringComparison.OrdinalIgnoreCase) ||
                mappings.Count != c.Mappings.Count || !allPlannedMappingsExist ||
                run?.PlanFingerprint != fingerprint || run.State != CommerceBootstrapState.COMPLETED)
                throw new InvalidOperationException("TESTER_COMMERCE_OPERATION_CONTEXT_MISMATCH");
            // Nothing was modified, so the commit only ends the read transaction. The true flag
            // marks the result as a replay.
            await tx.CommitAsync(ct);
            return new TesterCommerceProvisioningResult(existing.Id, true, mappings.Count, existing.BaseUrl);
        }
        // SingleAsync throws if the tenant or store row is missing, and the uncommitted
        // transaction is then disposed.
        var tenant = await db.Tenants.SingleAsync(x => x.Id == c.TenantId, ct);
        var store = await db.Stores.SingleAsync(x => x.Id == c.FulfilmentStoreId, ct);
        var channel = new CommerceChannel(tenant, store, c.Key, c.Name, c.BaseUrl, c.ChannelOperationId);
        var credential = new CommerceCredentialReference(
            channel, c.ApiSecretReference, c.WebhookSecretReference,
            c.CredentialFingerprint.ToLowerInvariant(), c.CredentialOperationId);
        // The run is keyed by CredentialOperationId, which is how a later replay locates it.
        var bootstrapRun = new CommerceBootstrapRun(channel, TesterCommercePlanFingerprint.Compute(c),
            dryRun: false, c.CredentialOperationId);
        db.AddRange(channel, credential, bootstrapRun);
        foreach (var m in c.Mappings)
        {
            // The product must exist and be ACTIVE, or SingleAsync throws. Nothing is saved in
            // that case, because SaveChangesAsync has not run yet.
            var product = await db.Products.SingleAsync(
                x => x.Id == m.ProductId && x.Status == ProductStatus.ACTIVE, ct);
            // The SKU must equal the value of an ACTIVE barcode of the same product.
            var hasMatchingBarcode = await db.Barcodes.AnyAsync(
                x => x.ProductId == m.ProductId && x.Value == m.Sku && x.Status == RecordStatus.ACTIVE, ct);
            if (!hasMatchingBarcode) throw new InvalidOperationException("SKU_MUST_MATCH_ACTIVE_EAN");
            db.Add(new CommerceProductMapping(channel, product, m.ExternalProductId, m.ExternalVariationId, m.Sku, m.OperationId));
        }

        // Activation and the checkpoint change tracked entities before the single
        // SaveChangesAsync, so all rows are written in their final state and commit together.
        channel.Activate();
        bootstrapRun.Checkpoint(null, c.Mappings.Count, 0);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new TesterCommerceProvisioningResult(channel.Id, false, c.Mappings.Count, channel.BaseUrl);
    }

    private static void RequireSecretReference(string value, string expected)
    {
        // The reference must be exactly "env:" followed by the expected name, compared ordinally,
        // for example "env:JALLAVAN_TESTER_WOO_WEBHOOK_SECRET".
        if (!string.Equals(value, "env:" + expected, StringComparison.Ordinal))
            throw new InvalidOperationException("TESTER_COMMERCE_SECRET_REFERENCE_INVALID");
    }
}
