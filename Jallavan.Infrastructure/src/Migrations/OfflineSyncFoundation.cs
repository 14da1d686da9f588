/*
 * Attaches row-level PostgreSQL triggers to three tables in the jallavan schema and removes them
 * together with those tables on rollback. Up only runs UpGuards, while Down runs DownGuards and
 * then drops the tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class OfflineSyncFoundation : Migration
{
    /// <summary>
    /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
    /// the guard SQL it holds.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => UpGuards(migrationBuilder);
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Triggers are dropped first, and IF EXISTS in each drop lets rollback go on even when a
        // trigger was never created.
        DownGuards(migrationBuilder);
        migrationBuilder.DropTable(name: "central_sync_conflicts", schema: "jallavan");
        migrationBuilder.DropTable(name: "offline_sale_acceptances", schema: "jallavan");
        migrationBuilder.DropTable(name: "offline_stocktake_attempt_acceptances", schema: "jallavan");
    }

    /// <summary>
    /// Each CREATE TRIGGER fails if the named jallavan function does not already exist. With
    /// suppressTransaction false, each statement runs inside the migration's transaction.
    /// </summary>
    internal void UpGuards(MigrationBuilder migrationBuilder)
    {
        // Fires before every row update or delete, so any change to either acceptance table goes
        // through forbid_evidence_mutation first.
        migrationBuilder.Sql("CREATE TRIGGER immutable_offline_sale_acceptance BEFORE UPDATE OR DELETE ON jallavan.offline_sale_acceptances FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();", suppressTransaction: false);
        migrationBuilder.Sql("CREATE TRIGGER immutable_offline_stocktake_attempt_acceptance BEFORE UPDATE OR DELETE ON jallavan.offline_stocktake_attempt_acceptances FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();", suppressTransaction: false);
        // Creates two triggers in one call. The conflicts table is guarded on UPDATE only, so its
        // rows can still be deleted.
        migrationBuilder.Sql("CREATE TRIGGER preserve_sync_conflict_identity BEFORE UPDATE ON jallavan.central_sync_conflicts FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity(); CREATE TRIGGER preserve_sync_conflict_version BEFORE UPDATE ON jallavan.central_sync_conflicts FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();", suppressTransaction: false);
    }
    private void DownGuards(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS immutable_offline_sale_acceptance ON jallavan.offline_sale_acceptances;", suppressTransaction: false);
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS immutable_offline_stocktake_attempt_acceptance ON jallavan.offline_stocktake_attempt_acceptances;", suppressTransaction: false);
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS preserve_sync_conflict_identity ON jallavan.central_sync_conflicts; DROP TRIGGER IF EXISTS preserve_sync_conflict_version ON jallavan.central_sync_conflicts;", suppressTransaction: false);
    }
}
