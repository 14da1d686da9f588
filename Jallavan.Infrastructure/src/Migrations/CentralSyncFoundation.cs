/*
 * Adds and removes PostgreSQL triggers guarding the four central sync tables in the jallavan
 * schema, and drops those tables on rollback. Down removes the triggers through DownGuards before
 * dropping the tables, and UpGuards creates the same triggers DownGuards removes.
 */
#pragma warning disable MA0048, MA0051
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class CentralSyncFoundation : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        DownGuards(migrationBuilder);
        migrationBuilder.DropTable(name: "central_device_credentials", schema: "jallavan");
        migrationBuilder.DropTable(name: "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropTable(name: "central_sync_checkpoints", schema: "jallavan");
        migrationBuilder.DropTable(name: "central_sync_mutations", schema: "jallavan");
    }
    internal void UpGuards(MigrationBuilder migrationBuilder)
    {
        // These two tables hold rows that cannot be changed: each trigger fires before any update
        // or delete and calls forbid_evidence_mutation. The same trigger name works on both tables
        // because PostgreSQL scopes trigger names to their table.
        foreach (string table in new[] { "central_sync_changes", "central_sync_mutations" })
        {
            migrationBuilder.Sql("CREATE TRIGGER immutable_central_sync_evidence BEFORE UPDATE OR DELETE ON jallavan." + table + " FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();", suppressTransaction: false);
        }
        foreach (string table in new[] { "central_device_credentials", "central_sync_checkpoints" })
        {
            // Both triggers run before each row update; the table names here come only from the
            // fixed array above.
            migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity(); CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();", suppressTransaction: false);
        }
    }
    private void DownGuards(MigrationBuilder migrationBuilder)
    {
        foreach (string table in new[] { "central_sync_changes", "central_sync_mutations" })
        {
            // IF EXISTS lets rollback continue where a trigger is absent.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS immutable_central_sync_evidence ON jallavan." + table + ";", suppressTransaction: false);
        }
        foreach (string table in new[] { "central_device_credentials", "central_sync_checkpoints" })
        {
            migrationBuilder.Sql($"DROP TRIGGER IF EXISTS preserve_identity ON jallavan.{table}; DROP TRIGGER IF EXISTS preserve_version ON jallavan.{table};", suppressTransaction: false);
        }
    }
}
