/*
 * Integration test for TesterWooCatalogReconciliationService. The service reads the shop's product
 * list over HTTP, previews how the products match Central's products by EAN, and applies a preview
 * only while its fingerprint still matches. The shop is a stub HttpMessageHandler returning a
 * fixed JSON list, and credentials come from a stub provider. The test runs preview and apply,
 * repeats them to show the replay, changes the shop to show that a stale fingerprint is refused,
 * and finally checks the rows the run leaves behind.
 */
using System.Net;
using System.Text;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Commerce;

/// <summary>
/// TesterWooCatalogReconciliationService: preview the tester shop's catalogue against Central's
/// EANs, then apply the confirmed preview. The shop is an HTTP handler of the test.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class WooCatalogReconciliationTests(TestDatabase database)
{
    /// <summary>
    /// Stub shop that records each requested URI. It answers every request with the same JSON body
    /// and a total-pages header of 1, so only one page exists.
    /// </summary>
    private sealed class Shop(string json) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!);
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            response.Headers.Add("X-WP-TotalPages", "1");
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Returns the same key and secret for any reference, so the test does not depend on
    /// environment variables.
    /// </summary>
    private sealed class Secrets : ICommerceCredentialMaterialProvider
    {
        public ValueTask<CommerceCredentialMaterial> GetAsync(string secretReference, CancellationToken ct = default) => ValueTask.FromResult(new CommerceCredentialMaterial("ck", "cs"));
    }

    [Fact]
    public async Task Confirmed_preview_links_the_ean_matches_once_a_repeat_replays_and_a_changed_shop_makes_it_stale()
    {
        var w = new SalesWorld(database);
        var product = new TenantProduct(w.Tenant, "Milk", 1m, "l", 450m, 300m, 0.2m);
        Guid channelId;
        using (var db = w.Db())
        {
            db.Products.Add(product);
            db.Barcodes.Add(new ProductBarcode(w.Tenant, product, w.Ean, BarcodeType.UNIT));
            // The channel points at the tester webshop host and is activated. Its credential
            // reference is saved in the same SaveChanges call.
            var channel = new CommerceChannel(await db.Tenants.SingleAsync(), await db.Stores.SingleAsync(x => x.Id == w.Store.Id), "woo", "Webshop",
                $"https://{JallavanEndpointAuthority.TesterWebshopHost}/", Guid.NewGuid());
            channel.Activate();
            db.AddRange(channel, new CommerceCredentialReference(channel, "env:JALLAVAN_TESTER_WOO_API_CREDENTIAL", "env:JALLAVAN_TESTER_WOO_WEBHOOK_SECRET", new string('a', 64), Guid.NewGuid()));
            await db.SaveChangesAsync();
            channelId = channel.Id;
        }
        // The shop lists three products. 501 has the EAN surrounded by spaces, 502 has a SKU
        // Central does not know, and 503 has no SKU at all. The preview counts 501 as an exact
        // link, so the surrounding spaces are ignored, and counts the other two as unmatched.
        var shop = new Shop($$"""[{"id":501,"sku":" {{w.Ean}} "},{"id":502,"sku":"5990000000000"},{"id":503}]""");
        var command = new ReconcileTesterWooCatalogCommand(w.Tenant.Id, channelId, Guid.NewGuid(), "owner@test");

        using (var db = w.Db())
        {
            var service = new TesterWooCatalogReconciliationService(db, new HttpClient(shop), new Secrets());
            var preview = await service.PreviewAsync(command);
            Assert.Equal((3, 1, 0, 2, 0), (preview.WooProductCount, preview.ExactLinkCount, preview.AlreadyLinkedCount, preview.UnmatchedWooCount, preview.ConflictCount));
            // Apply takes the fingerprint from the preview. The first apply links one product and
            // is not a replay.
            var applied = await service.ApplyAsync(command, preview.RequestFingerprint);
            Assert.Equal((1, false), (applied.LinkedCount, applied.Replayed));
        }
        using (var db = w.Db())
        {
            var service = new TesterWooCatalogReconciliationService(db, new HttpClient(shop), new Secrets());
            // In a new context the product now counts as already linked, and applying the same
            // command and fingerprint again reports a replay.
            var preview = await service.PreviewAsync(command);
            Assert.Equal((0, 1), (preview.ExactLinkCount, preview.AlreadyLinkedCount));
            Assert.True((await service.ApplyAsync(command, preview.RequestFingerprint)).Replayed);
            // A shop whose catalogue has changed yields a different fingerprint. Applying the old
            // preview is therefore refused as stale, even though no new preview is taken first.
            var changed = new TesterWooCatalogReconciliationService(db, new HttpClient(new Shop("""[{"id":501,"sku":"other"}]""")), new Secrets());
            var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => changed.ApplyAsync(command, preview.RequestFingerprint));
            Assert.Equal("TESTER_WOO_RECONCILIATION_PREVIEW_STALE", stale.Message);
        }
        // The first request asks the shop's REST products endpoint for page 1, with 100 products
        // per page.
        Assert.StartsWith($"https://{JallavanEndpointAuthority.TesterWebshopHost}/wp-json/wc/v3/products?per_page=100&page=1", shop.Requests[0].AbsoluteUri);
        using var check = w.Db();
        var mapping = Assert.Single(await check.CommerceProductMappings.Where(x => x.ChannelId == channelId).ToListAsync());
        // The stored SKU is the EAN without the spaces the shop sent.
        Assert.Equal((product.Id, 501L, w.Ean), (mapping.ProductId, mapping.ExternalProductId, mapping.Sku));
        // These rows are counted after the replay and the stale attempt, so the totals cover all
        // three apply calls: one completed run that owns the product's case proposal, four step
        // commits, one settlement assert and one event on the channel stream.
        var run = await check.CommerceBootstrapRuns.SingleAsync(x => x.OperationId == command.OperationId);
        Assert.Equal(CommerceBootstrapState.COMPLETED, run.State);
        Assert.Equal(run.Id, (await check.InventoryReconciliationCaseProposals.SingleAsync(x => x.ProductId == product.Id)).RunId);
        Assert.Equal(4, await check.CommerceFlowStepCommits.CountAsync(x => x.OperationId == command.OperationId));
        Assert.Equal(1, await check.CommerceSettlementAsserts.CountAsync(x => x.OperationId == command.OperationId));
        Assert.Equal(1, await check.Events.CountAsync(x => x.StreamId == channelId));
    }
}
