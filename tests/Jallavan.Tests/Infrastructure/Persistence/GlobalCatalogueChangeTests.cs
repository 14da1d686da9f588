/*
 * Saves a global product, records catalogue changes for it three times, and checks that a new
 * operation id takes a higher sequence while a repeated operation id returns the earlier record.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Persistence;

[Collection(TestDatabase.Collection)]
public sealed class GlobalCatalogueChangeTests(TestDatabase database)
{
    [Fact]
    public async Task Recorded_changes_take_increasing_sequences_and_a_repeated_operation_replays()
    {
        var product = new GlobalProduct("Ásványvíz", 1.5m, "l");
        using (var db = database.Factory.CreatePlatformIdentityProvisioningContext())
        {
            // The product is saved first, so the writer has a stored product id to record against.
            db.GlobalProducts.Add(product);
            db.SaveChanges();
        }
        var writer = new EfGlobalCatalogueChangeWriter(database.Factory, new SystemClock());
        var operation = Guid.NewGuid();

        var first = await writer.RecordProductAsync(product.Id, operation);
        var second = await writer.RecordProductAsync(product.Id, Guid.NewGuid());
        // This call reuses the first call's operation id and is expected to return the first
        // record, not write a third one.
        var replay = await writer.RecordProductAsync(product.Id, operation);

        Assert.True(first.Sequence > 0);
        Assert.True(second.Sequence > first.Sequence);
        Assert.Equal(first.Id, replay.Id);
    }
}
