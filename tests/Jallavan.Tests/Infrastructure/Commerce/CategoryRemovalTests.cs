/*
 * Integration tests on PostgreSQL for removing a POS category through EfPosCategoryRemovalService.
 * Each test builds a sales world, activates a device to get the DeviceScope the service needs, and
 * seeds one category with one product assigned to it as primary. The tests cover the version
 * check, replay by operation id, unassigning products, and the rule that exactly one central sync
 * change is written per real removal. Each step uses a new DbContext, so results are read from the
 * database and not from tracked entities.
 */
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Commerce;

/// <summary>DELETE api/v1/pos/categories/{id}: EfPosCategoryRemovalService on PostgreSQL.</summary>
[Collection(TestDatabase.Collection)]
public sealed class CategoryRemovalTests(TestDatabase database)
{
    /// <summary>
    /// Issuing an activation code, activating with it and resolving the scope must run in this
    /// order, because each call uses the result of the one before.
    /// </summary>
    private async Task<(SalesWorld World, Jallavan.Application.DeviceScope Scope, TenantCategory Category, TenantProduct Product)> ArrangeAsync()
    {
        var w = new SalesWorld(database);
        var activation = DeviceHarness.Activation(w);
        var code = await DeviceHarness.IssueAsync(w, activation);
        var scope = await DeviceHarness.ScopeAsync(w, await DeviceHarness.ActivateAsync(w, activation, code.ActivationCode));
        var category = new TenantCategory(w.Tenant, "Drinks");
        var product = new TenantProduct(w.Tenant, "Milk", 1m, "l", 450m, 300m, 0.2m);
        using var db = w.Db();
        db.AddRange(category, product, new ProductCategoryAssignment(w.Tenant, product, category, isPrimary: true));
        await db.SaveChangesAsync();
        return (w, scope, category, product);
    }

    [Fact]
    public async Task Removal_archives_the_category_unassigns_its_products_and_emits_one_change_a_replay_does_not_repeat()
    {
        var (w, scope, category, product) = await ArrangeAsync();
        var operation = Guid.NewGuid();
        using (var db = w.Db())
        {
            // Removal with expected version 1 archives the category as INACTIVE and raises it to
            // version 2.
            var removed = await new EfPosCategoryRemovalService(db).RemoveAsync(scope, category.Id, 1, operation, "fp", true, w.Clock.UtcNow);
            Assert.Equal(RecordStatus.INACTIVE, removed.Status);
            Assert.Equal(2, removed.Version);
        }
        using (var db = w.Db())
        {
            // The same operation id in a fresh context returns the stored result at version 2. It
            // neither fails on the now-stale expected version 1 nor raises the version again.
            var replayed = await new EfPosCategoryRemovalService(db).RemoveAsync(scope, category.Id, 1, operation, "fp", true, w.Clock.UtcNow);
            Assert.Equal(2, replayed.Version);
        }
        using var check = w.Db();
        Assert.False(await check.ProductCategoryAssignments.AnyAsync(x => x.CategoryId == category.Id));
        // Unassigning the product raises the product's own version from 1 to 2 as well.
        Assert.Equal(2, (await check.Products.SingleAsync(x => x.Id == product.Id)).Version);
        // Exactly one sync change exists despite the replay, carrying the kind, the new version
        // and the original operation id.
        var change = Assert.Single(await check.CentralSyncChanges.Where(x => x.EntityId == category.Id).ToListAsync());
        Assert.Equal(("CATEGORY", 2L, (Guid?)operation), (change.RecordKind, change.EntityVersion, change.OperationId));
    }

    [Theory]
    [InlineData(false, 7, "category version mismatch.")]
    [InlineData(true, 2, "category is already deleted.")]
    public async Task Removal_refuses_a_stale_version_and_an_already_removed_category(bool removeFirst, long expectedVersion, string message)
    {
        var (w, scope, category, _) = await ArrangeAsync();
        // When removeFirst is set, one real removal runs first, moving the category to version 2
        // and writing one sync change. The repeat then passes the matching version 2 and is still
        // refused as already deleted.
        if (removeFirst)
            using (var db = w.Db())
                await new EfPosCategoryRemovalService(db).RemoveAsync(scope, category.Id, 1, Guid.NewGuid(), "fp", false, w.Clock.UtcNow);
        using var again = w.Db();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new EfPosCategoryRemovalService(again).RemoveAsync(scope, category.Id, expectedVersion, Guid.NewGuid(), "fp", false, w.Clock.UtcNow));
        Assert.Equal(message, error.Message);
        // A refused removal writes no sync change. The count is zero for the stale version and
        // stays at the first removal's one for the repeat.
        Assert.Equal(removeFirst ? 1 : 0, await again.CentralSyncChanges.CountAsync(x => x.EntityId == category.Id));
    }
}
