/*
 * Exercises the POS customer and receipt-settings routes on a freshly provisioned tenant.
 * Customers are saved with an expected version, read back singly and as a page, and a save from an
 * outdated version is refused. Tax-number lookups cover a found taxpayer, a refused one and a
 * malformed input. Receipt settings follow the same rule: one save per version, later saves from
 * the old version conflict.
 */
using System.Net;
using System.Net.Http.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

/// <summary>
/// Customers saved and read back as the POS syncs them, a taxpayer looked up through the szamlazz.hu
/// stand-in, and the store's receipt settings saved.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class CustomerRouteTests(TestDatabase database)
{
    /// <summary>
    /// Builds a company customer for the given id and version. The invoice tests reuse it as their
    /// buyer.
    /// </summary>
    internal static PosCustomer Company(Guid id, long version = 0) =>
        new(id, version, "Minta Kft.", true, "1051", "Budapest", "Próba utca", "12", "", "12345676-2-41", "", "");

    [Fact]
    public async Task A_saved_customer_is_read_back_alone_and_in_the_list()
    {
        var world = await CentralWorld.CreateAsync(database);
        var id = Guid.NewGuid();

        // Creating a customer sends expected version 0 together with a fresh operation id. The
        // stored customer comes back at version 1.
        var saved = await CentralWorld.Read<PosCustomer>(await world.Device.PutAsJsonAsync($"api/v1/pos/customers/{id}", new PosCustomerSave(Guid.NewGuid(), 0, Company(id))));
        var read = await CentralWorld.Read<PosCustomer>(await world.Device.GetAsync($"api/v1/pos/customers/{id}"));
        var page = await CentralWorld.Read<PosCustomerPage>(await world.Device.GetAsync("api/v1/pos/customers"));

        Assert.Equal((1L, "Minta Kft."), (saved.Version, read.Name));
        // PosCustomer is a record, so equality compares every field of the listed item against the
        // saved one.
        Assert.Equal(saved, Assert.Single(page.Items));
        // A null NextId means the list fits on one page.
        Assert.Null(page.NextId);
    }

    [Fact]
    public async Task A_save_from_a_stale_version_is_a_conflict_and_an_unknown_customer_is_not_found()
    {
        var world = await CentralWorld.CreateAsync(database);
        var id = Guid.NewGuid();
        await CentralWorld.Read<PosCustomer>(await world.Device.PutAsJsonAsync($"api/v1/pos/customers/{id}", new PosCustomerSave(Guid.NewGuid(), 0, Company(id))));

        // The customer is already at version 1, so a second save that still expects version 0 is
        // refused with 409.
        var stale = await world.Device.PutAsJsonAsync($"api/v1/pos/customers/{id}", new PosCustomerSave(Guid.NewGuid(), 0, Company(id) with { Name = "Other Kft." }));
        // A random id that was never saved returns 404.
        var missing = await world.Device.GetAsync($"api/v1/pos/customers/{Guid.NewGuid()}");

        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task A_taxpayer_is_found_in_the_stand_in_data_with_its_head_office_address()
    {
        var world = await CentralWorld.CreateAsync(database);

        // Only the eight-digit base of the tax number is sent. The answer carries the full tax
        // number and the head office address.
        var found = await CentralWorld.Read<PosTaxpayerLookup>(await world.Device.PostAsJsonAsync("api/v1/pos/customers/tax-lookup", new { tax = "12345676" }));

        Assert.Equal(new PosTaxpayerLookup("Minta Kereskedelmi Korlátolt Felelősségű Társaság", "12345676-2-41", "1051", "Budapest", "Próba utca", "12", "B, 3, 7"), found);
    }

    [Fact]
    public async Task A_deregistered_or_malformed_tax_number_is_refused_with_its_code()
    {
        var world = await CentralWorld.CreateAsync(database);

        var deregistered = await world.Device.PostAsJsonAsync("api/v1/pos/customers/tax-lookup", new { tax = "45678903-2-42" });
        var malformed = await world.Device.PostAsJsonAsync("api/v1/pos/customers/tax-lookup", new { tax = "4567" });

        // A deregistered number is a 422 with TAXPAYER_NOT_VALID. A four-digit input fails format
        // checking earlier, as a 400 with CUSTOMER_TAX_FORMAT.
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "TAXPAYER_NOT_VALID"), (deregistered.StatusCode, await CentralWorld.Code(deregistered)));
        Assert.Equal((HttpStatusCode.BadRequest, "CUSTOMER_TAX_FORMAT"), (malformed.StatusCode, await CentralWorld.Code(malformed)));
    }

    [Fact]
    public async Task Receipt_settings_are_saved_once_per_version()
    {
        var world = await CentralWorld.CreateAsync(database);
        var current = await CentralWorld.Read<PosReceiptSettings>(await world.Device.GetAsync("api/v1/pos/receipt-settings"));

        // The save is based on the settings just read, so its version matches the stored one.
        var saved = await CentralWorld.Read<PosReceiptSettings>(await world.Device.PutAsJsonAsync("api/v1/pos/receipt-settings",
            new PosReceiptSettingsSave(current with { StoreName = "Corner shop", Footer = "Thank you" }, Guid.NewGuid())));
        // This save is still based on the settings read before the first save, so its version is
        // one behind.
        var stale = await world.Device.PutAsJsonAsync("api/v1/pos/receipt-settings", new PosReceiptSettingsSave(current with { StoreName = "Late" }, Guid.NewGuid()));

        // A successful save raises the version by exactly one.
        Assert.Equal((current.Version + 1, "Corner shop", "Thank you"), (saved.Version, saved.StoreName, saved.Footer));
        Assert.Equal(saved, await CentralWorld.Read<PosReceiptSettings>(await world.Device.GetAsync("api/v1/pos/receipt-settings")));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }
}
