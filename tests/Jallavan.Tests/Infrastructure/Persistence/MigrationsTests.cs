/*
 * Checks the EF Core migrations: how many there are, that every Up renders to SQL through the
 * context's generator, and that two named migrations include their trigger-creating SQL.
 */
using Jallavan.Infrastructure;
using Jallavan.Infrastructure.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Jallavan.Tests.Infrastructure.Persistence;

[Collection(TestDatabase.Collection)]
public sealed class MigrationsTests(TestDatabase database)
{
    [Fact]
    public void Every_migration_id_is_found_once_and_its_Up_renders_to_SQL()
    {
        // The context is used only to resolve the migrations assembly and the SQL generator
        // services.
        using var db = database.For(Guid.Empty);
        var migrations = db.GetService<IMigrationsAssembly>();
        var generator = db.GetService<IMigrationsSqlGenerator>();

        // The expected number of migrations; adding or removing one changes it.
        Assert.Equal(34, migrations.Migrations.Count);
        var failures = new List<string>();
        foreach (var (id, type) in migrations.Migrations)
        {
            // Failures are collected rather than thrown, so one run reports every migration that
            // fails to render.
            try { generator.Generate(migrations.CreateMigration(type, db.Database.ProviderName!).UpOperations, null); }
            catch (Exception error) { failures.Add(id + ": " + error.Message); }
        }
        Assert.Empty(failures);
    }

    [Theory]
    [InlineData(typeof(ReceiptPrintingFoundation), "CREATE TRIGGER immutable_receipt ")]
    [InlineData(typeof(CartPricingFoundation), "CREATE TRIGGER immutable_cart_mutation ")]
    public void Up_adds_the_guard_SQL_its_migration_holds(Type migration, string guard)
    {
        // Creates the migration directly and reads its Up operations without touching a database.
        var up = ((Migration)Activator.CreateInstance(migration)!).UpOperations;
        Assert.Contains(up.OfType<SqlOperation>(), operation => operation.Sql.Contains(guard, StringComparison.Ordinal));
    }
}
