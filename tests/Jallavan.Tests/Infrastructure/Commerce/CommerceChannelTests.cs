/*
 * Integration tests for EfCommerceChannelService on the shared test database: configuring a
 * commerce channel for a store and mapping a product to an external shop product. Both calls are
 * keyed by an operation id. Repeating a call with the same id returns the row stored the first
 * time instead of creating another. Mapping ties the SKU to the product's EAN and records a web
 * conflict when a product is mapped twice on one channel.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Commerce;

/// <summary>ICommerceChannelService (EfCommerceChannelService): configure a channel and map products to it.</summary>
[Collection(TestDatabase.Collection)]
public sealed class CommerceChannelTests(TestDatabase database)
{
    /// <summary>
    /// Builds the configuration command with fixed secret references and the given operation id.
    /// Calling it twice with the same id therefore produces an identical repeat of the request.
    /// </summary>
    private static ConfigureCommerceChannelCommand Configure(SalesWorld w, Guid operation) =>
        new(w.Tenant.Id, w.Store.Id, "https://shop.test.central.example/", "env:KEY", "env:SECRET", "env:WEBHOOK", null, "owner@test", operation, "woo", "Webshop");

    /// <summary>
    /// Seeds a product with a single UNIT barcode. The EAN passed here is what later mappings must
    /// use as their SKU.
    /// </summary>
    private static async Task<TenantProduct> ProductAsync(SalesWorld w, string ean)
    {
        var product = new TenantProduct(w.Tenant, "Milk " + ean, 1m, "l", 450m, 300m, 0.2m);
        using var db = w.Db();
        db.Products.Add(product);
        db.Barcodes.Add(new ProductBarcode(w.Tenant, product, ean, BarcodeType.UNIT));
        await db.SaveChangesAsync();
        return product;
    }

    [Fact]
    public async Task Channel_is_configured_and_a_product_mapped_by_its_ean_repeats_return_the_stored_rows()
    {
        var w = new SalesWorld(database);
        var product = await ProductAsync(w, w.Ean);
        var channelOperation = Guid.NewGuid(); var mapOperation = Guid.NewGuid();
        CommerceChannel channel; CommerceProductMapping mapping;
        using (var db = w.Db())
        {
            var service = new EfCommerceChannelService(db);
            channel = await service.ConfigureAsync(Configure(w, channelOperation));
            // Maps the product to external id 501, with its EAN as the SKU.
            mapping = await service.MapProductAsync(new(w.Tenant.Id, w.Store.Id, channel.Id, product.Id, 501, null, w.Ean, mapOperation));
        }
        using (var db = w.Db())
        {
            var service = new EfCommerceChannelService(db);
            // Repeating both calls with the same operation ids in a new context returns the same
            // ids, which shows the replay is served from stored rows.
            Assert.Equal(channel.Id, (await service.ConfigureAsync(Configure(w, channelOperation))).Id);
            Assert.Equal(mapping.Id, (await service.MapProductAsync(new(w.Tenant.Id, w.Store.Id, channel.Id, product.Id, 501, null, w.Ean, mapOperation))).Id);
        }
        using var check = w.Db();
        // Only one mapping exists after the repeat. It is ACTIVE and stores the EAN as its SKU.
        var stored = Assert.Single(await check.CommerceProductMappings.Where(x => x.ChannelId == channel.Id).ToListAsync());
        Assert.Equal((product.Id, 501L, w.Ean, CommerceMappingState.ACTIVE), (stored.ProductId, stored.ExternalProductId, stored.Sku, stored.State));
        // The store given in the command becomes the channel's fulfilment store.
        Assert.Equal(("woo", "Webshop", w.Store.Id), (channel.Key, channel.Name, channel.FulfilmentStoreId));
    }

    [Fact]
    public async Task Mapping_refuses_a_sku_that_is_not_the_products_ean_and_records_a_conflict_for_a_second_mapping_of_the_product()
    {
        var w = new SalesWorld(database);
        var product = await ProductAsync(w, w.Ean);
        using var db = w.Db();
        var service = new EfCommerceChannelService(db);
        var channel = await service.ConfigureAsync(Configure(w, Guid.NewGuid()));
        // A SKU that is not the product's EAN is refused.
        var wrongSku = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.MapProductAsync(new(w.Tenant.Id, w.Store.Id, channel.Id, product.Id, 501, null, "5990000000000", Guid.NewGuid())));
        Assert.Equal("SKU_MUST_MATCH_ACTIVE_EAN", wrongSku.Message);
        await service.MapProductAsync(new(w.Tenant.Id, w.Store.Id, channel.Id, product.Id, 501, null, w.Ean, Guid.NewGuid()));
        // A second mapping of the same product to another external id, 502, is refused with a
        // conflict error.
        var second = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.MapProductAsync(new(w.Tenant.Id, w.Store.Id, channel.Id, product.Id, 502, null, w.Ean, Guid.NewGuid())));
        Assert.Equal("COMMERCE_MAPPING_CONFLICT", second.Message);
        // The conflict is read through a separate context, so it was saved even though the call
        // threw. It is typed DUPLICATE_SKU and keyed by the EAN, and the first mapping remains the
        // only one.
        using var check = w.Db();
        var conflict = Assert.Single(await check.WebConflicts.Where(x => x.ChannelId == channel.Id).ToListAsync());
        Assert.Equal((WebConflictKind.DUPLICATE_SKU, w.Ean), (conflict.Kind, conflict.AggregateKey));
        Assert.Equal(1, await check.CommerceProductMappings.CountAsync(x => x.ChannelId == channel.Id));
    }
}
