/*
 * Checks schema creation on a database of its own and the factory's refusal of connection strings
 * outside the development fixtures. EmptyDatabase connects to the postgres maintenance database,
 * drops and recreates the test database, and returns a connection string for it. Scalar then reads
 * catalogue counts to compare the created schema with the EF model. The schema test expects
 * CreateSchema to report true on the first run and false on a second run against the schema it has
 * just built.
 */
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Jallavan.Tests.Infrastructure.Persistence;

/// <summary>
/// Creates the schema on an empty database of its own (jallavan_phase5a_upgrade_test, which the
/// development guard accepts), apart from the shared test database.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class SchemaCreationTests
{
    /// <summary>
    /// The shared connection string from JALLAVAN_TEST_DB supplies host, port and credentials. Only
    /// the database name is changed, first to postgres and then to the fresh database.
    /// </summary>
    private static string EmptyDatabase()
    {
        var shared = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("JALLAVAN_TEST_DB")
            ?? throw new InvalidOperationException("JALLAVAN_TEST_DB is not set: run `. scripts/test-db.sh` first."));
        // Pooling is off, so disposing the admin connection really closes it rather than keeping
        // it in a pool.
        var admin = new NpgsqlConnectionStringBuilder(shared.ConnectionString) { Database = "postgres", Pooling = false };
        using (var connection = new NpgsqlConnection(admin.ConnectionString))
        {
            connection.Open();
            // Each statement runs as its own command, in order. WITH (FORCE) ends other sessions
            // on the old database so that the drop can proceed.
            foreach (var sql in new[] { "DROP DATABASE IF EXISTS jallavan_phase5a_upgrade_test WITH (FORCE)", "CREATE DATABASE jallavan_phase5a_upgrade_test" })
                using (var command = new NpgsqlCommand(sql, connection)) command.ExecuteNonQuery();
        }
        return new NpgsqlConnectionStringBuilder(shared.ConnectionString) { Database = "jallavan_phase5a_upgrade_test" }.ConnectionString;
    }

    private static long Scalar(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        // count(*) returns bigint, and Convert.ToInt64 turns the boxed scalar into long for
        // comparison.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public void CreateSchema_builds_the_model_tables_guards_and_raw_sql_tables_on_an_empty_database()
    {
        var connectionString = EmptyDatabase();
        var factory = new TenantDbContextFactory(connectionString);

        Assert.True(factory.CreateSchema());

        int modelTables;
        // The context is used only to read its model, not to query, so the all-empty tenant id is
        // never used against data.
        using (var db = factory.Create(Guid.Empty))
            modelTables = db.Model.GetEntityTypes().Select(e => e.GetTableName()).Distinct().Count();
        // The number of distinct model table names plus five must equal the tables in the jallavan
        // schema, so the test expects exactly five tables beyond the model's.
        Assert.Equal(modelTables + 5, Scalar(connectionString, "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'jallavan'"));
        Assert.Equal(1, Scalar(connectionString, "SELECT count(*) FROM pg_extension WHERE extname = 'btree_gist'"));
        Assert.Equal(1, Scalar(connectionString, "SELECT count(*) FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = 'jallavan' AND p.proname = 'forbid_evidence_mutation'"));
        Assert.Equal(1, Scalar(connectionString, "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'jallavan' AND table_name = 'invoice_issuance_outbox'"));
        // The tables the raw and trigger SQL name.
        Assert.Equal(5, Scalar(connectionString, "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'jallavan' AND table_name IN ('tenant_products','product_barcodes','tenant_categories','promotions','tenant_features')"));

        // A second call on the built schema reports false.
        Assert.False(factory.CreateSchema());
    }

    [Theory]
    [InlineData("Host=db.example;Port=55471;Database=jallavan_phase1_test;Username=jallavan_test")]
    [InlineData("Host=127.0.0.1;Port=5432;Database=jallavan_phase1_test;Username=jallavan_test")]
    [InlineData("Host=127.0.0.1;Port=55471;Database=production;Username=jallavan_test")]
    [InlineData("Host=127.0.0.1;Port=55471;Database=jallavan_phase1_test;Username=postgres")]
    public void Factory_refuses_a_connection_outside_the_development_fixtures(string connectionString)
    {
        Assert.Throws<InvalidOperationException>(() => new TenantDbContextFactory(connectionString));
    }
}
