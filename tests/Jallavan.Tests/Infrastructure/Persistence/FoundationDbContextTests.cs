/*
 * Tests FoundationDbContext's tenant guarding and evidence immutability against PostgreSQL. Each
 * test gets contexts from TestDatabase.For with a tenant id. SaveChanges rejects rows belonging to
 * another tenant and changes to evidence rows, and query filters hide other tenants' rows. A
 * database trigger blocks the same evidence changes when they are made with plain SQL outside the
 * context. Writes and checks use separate contexts, so the assertions read what actually reached
 * the database.
 */
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Jallavan.Tests.Infrastructure.Persistence;

[Collection(TestDatabase.Collection)]
public sealed class FoundationDbContextTests(TestDatabase database)
{
    /// <summary>
    /// Builds a feature configuration mutation, the evidence row these tests write. The reason
    /// defaults to the value that later checks compare against, and the last text field gets a
    /// 64-character string.
    /// </summary>
    private static FeatureConfigurationMutation Mutation(Guid tenantId, string reason = "enable loyalty") =>
        new(tenantId, null, "LOYALTY_POINTS", CapabilityConfigurationScope.TENANT, CapabilityConfigurationMutationType.ENABLED,
            "DISABLED", "ENABLED", "owner@example.test", PlatformRole.OWNER, Guid.NewGuid(), reason, new string('A', 64), DateTimeOffset.UtcNow);

    [Fact]
    public void SaveChanges_refuses_a_write_into_another_tenant()
    {
        var own = database.NewTenant("Own");
        var other = database.NewTenant("Other");
        using (var db = database.For(own.Id))
        {
            // A store belonging to the other tenant is added through the first tenant's context.
            db.Stores.Add(new Store(other, "Foreign Store", "Europe/Budapest"));
            // SaveChanges refuses it with a tenant scope mismatch message.
            var error = Assert.Throws<InvalidOperationException>(() => db.SaveChanges());
            Assert.Contains("tenant scope mismatch", error.Message);
        }
        using var check = database.For(other.Id);
        // Checked through the other tenant's own context, so its query filter would not hide such
        // a row; nothing was written.
        Assert.False(check.Stores.Any(s => s.TenantId == other.Id));
    }

    [Fact]
    public void SaveChanges_refuses_a_write_from_a_context_without_tenant()
    {
        var tenant = database.NewTenant();
        using var db = database.For(Guid.Empty);
        db.FeatureConfigurationMutations.Add(Mutation(tenant.Id));
        // The mutation names a real tenant, but the context was built with Guid.Empty and the
        // write is refused.
        Assert.Throws<InvalidOperationException>(() => db.SaveChanges());
    }

    [Theory]
    [InlineData(EntityState.Modified)]
    [InlineData(EntityState.Deleted)]
    public void SaveChanges_refuses_a_change_to_immutable_evidence(EntityState change)
    {
        var tenant = database.NewTenant();
        var mutation = Mutation(tenant.Id);
        // Saved and disposed first, so the change below is made to a freshly loaded row.
        using (var db = database.For(tenant.Id)) { db.FeatureConfigurationMutations.Add(mutation); db.SaveChanges(); }

        using (var db = database.For(tenant.Id))
        {
            var stored = db.FeatureConfigurationMutations.Single(m => m.Id == mutation.Id);
            // Modified changes one property on the tracked entity; Deleted removes the entity.
            if (change == EntityState.Modified) db.Entry(stored).Property(nameof(FeatureConfigurationMutation.Reason)).CurrentValue = "rewritten";
            else db.Remove(stored);
            // Both kinds of change are refused with an immutable message.
            var error = Assert.Throws<InvalidOperationException>(() => db.SaveChanges());
            Assert.Contains("immutable", error.Message);
        }
        using var check = database.For(tenant.Id);
        // Read again on a new context: the original reason survives either refused change.
        Assert.Equal("enable loyalty", check.FeatureConfigurationMutations.Single(m => m.Id == mutation.Id).Reason);
    }

    [Fact]
    public void Tenant_query_filter_hides_another_tenants_rows()
    {
        var first = database.NewTenant("First");
        var second = database.NewTenant("Second");
        var firstRow = Mutation(first.Id);
        using (var db = database.For(first.Id)) { db.FeatureConfigurationMutations.Add(firstRow); db.SaveChanges(); }
        using (var db = database.For(second.Id)) { db.FeatureConfigurationMutations.Add(Mutation(second.Id)); db.SaveChanges(); }

        using var firstContext = database.For(first.Id);
        // The explicit Where asks for both tenants' rows, yet only the first tenant's row comes
        // back, so the filter applies on top of the query.
        Assert.Equal(new[] { firstRow.Id }, firstContext.FeatureConfigurationMutations.Where(m => m.TenantId == first.Id || m.TenantId == second.Id).Select(m => m.Id).ToArray());
        // With IgnoreQueryFilters both rows are visible, which shows the second row does exist.
        Assert.Equal(2, firstContext.FeatureConfigurationMutations.IgnoreQueryFilters().Count(m => m.TenantId == first.Id || m.TenantId == second.Id));
    }

    [Fact]
    public void Tenant_query_filter_covers_the_tenant_row_and_the_core_sets()
    {
        var first = database.NewTenant("First");
        var second = database.NewTenant("Second");
        var firstStore = database.NewStore(first);
        database.NewStore(second);

        using var db = database.For(first.Id);
        // Single succeeds because the Tenants set itself is filtered to the context's tenant.
        Assert.Equal(first.Id, db.Tenants.Single().Id);
        // Only the first tenant's store is visible.
        Assert.Equal(new[] { firstStore.Id }, db.Stores.Select(s => s.Id).ToArray());
        Assert.Equal(2, db.Tenants.IgnoreQueryFilters().Count(t => t.Id == first.Id || t.Id == second.Id));
    }

    [Fact]
    public void Enums_are_stored_as_their_names()
    {
        var tenant = database.NewTenant();
        var mutation = Mutation(tenant.Id);
        using (var db = database.For(tenant.Id)) { db.FeatureConfigurationMutations.Add(mutation); db.SaveChanges(); }
        using var check = database.For(tenant.Id);
        // Raw SQL reads the stored column directly. EF Core turns the interpolated id into a
        // parameter, and a scalar query needs the column aliased Value.
        var role = check.Database.SqlQuery<string>($"SELECT actor_role AS \"Value\" FROM jallavan.feature_configuration_mutations WHERE id = {mutation.Id}").Single();
        // The stored text is the enum name OWNER, not a number.
        Assert.Equal("OWNER", role);
    }

    [Theory]
    [InlineData("UPDATE jallavan.feature_configuration_mutations SET reason = 'rewritten' WHERE id = @id")]
    [InlineData("DELETE FROM jallavan.feature_configuration_mutations WHERE id = @id")]
    public void Guard_trigger_refuses_changing_evidence_rows_behind_the_context(string sql)
    {
        var tenant = database.NewTenant();
        var mutation = Mutation(tenant.Id);
        using (var db = database.For(tenant.Id)) { db.FeatureConfigurationMutations.Add(mutation); db.SaveChanges(); }

        // A plain Npgsql connection built from the JALLAVAN_TEST_DB environment variable,
        // bypassing FoundationDbContext and its SaveChanges checks.
        using (var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("JALLAVAN_TEST_DB")))
        {
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("id", mutation.Id);
            // The database itself refuses; 23514 is PostgreSQL's check_violation SQLSTATE.
            var error = Assert.Throws<PostgresException>(() => command.ExecuteNonQuery());
            Assert.Equal("23514", error.SqlState);
            Assert.Contains("immutable", error.MessageText);
        }
        using var check = database.For(tenant.Id);
        // The row is unchanged after the refused UPDATE or DELETE.
        Assert.Equal("enable loyalty", check.FeatureConfigurationMutations.Single(m => m.Id == mutation.Id).Reason);
    }

    [Fact]
    public async Task A_dismissed_duplicate_review_is_audited_as_a_dismissal()
    {
        var tenant = database.NewTenant();
        // Two products with similar names and identical other values, to be opened as a possible
        // duplicate pair.
        var first = new TenantProduct(tenant, "Milk", 1m, "l", 450m, 300m, 0.2m);
        var second = new TenantProduct(tenant, "Milk 1l", 1m, "l", 450m, 300m, 0.2m);
        using var db = database.For(tenant.Id);
        db.AddRange(first, second);
        db.SaveChanges();
        var decisions = new EfProductDecisionService(db);
        // Opens a review of the pair, which returns the Id and Version the decision must carry.
        var review = await decisions.OpenReviewAsync(tenant.Id, first, second, "same-name", 0.8m, "{}", "[]", 1);
        var operation = Guid.NewGuid();

        // Dismisses the review under a fresh operation id, which the next line uses to find the
        // audit row.
        await decisions.DecideReviewAsync(review.Id, review.Version, ReviewState.DISMISSED,
            new Jallavan.Application.RecognitionActor("manager@test", PlatformRole.MANAGER), "different products", operation);

        // The audit for that operation records DISMISS.
        Assert.Equal(DecisionAction.DISMISS, db.ProductDecisionAudits.Single(x => x.OperationId == operation).Action);
    }
}
