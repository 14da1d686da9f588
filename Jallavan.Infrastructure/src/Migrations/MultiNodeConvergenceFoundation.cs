/*
 * Extends the central sync tables for multi-node convergence. Up widens the allowed conflict
 * kinds, adds origin, contract-version, dependency and business-time columns to
 * central_sync_mutations and central_sync_changes, and creates a per-tenant retention table. It
 * then adds indexes and checks, backfills business times from commit times, and attaches update
 * triggers. Down reverses these steps and restores the narrower conflict-kind list.
 */
namespace Jallavan.Infrastructure.Migrations;

public partial class MultiNodeConvergenceFoundation : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // The old constraint is dropped first because a constraint with the same name is added
        // again at the end of Up with a longer kind list, and adding it while the old one exists
        // would fail.
        migrationBuilder.DropCheckConstraint("ck_central_sync_conflicts_kind", "central_sync_conflicts", schema: "jallavan");
        // Existing rows need a value before the column can be NOT NULL, so the default fills them.
        // The backfill below then overwrites it with each row's server_committed_at.
        migrationBuilder.AddColumn<System.DateTimeOffset>("business_occurred_at_utc", "central_sync_mutations", type: "timestamp with time zone", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP", schema: "jallavan");
        // Existing rows become contract version 1, which the contract check added later accepts.
        migrationBuilder.AddColumn<int>("contract_version", "central_sync_mutations", type: "integer", nullable: false, defaultValue: 1, schema: "jallavan");
        // The '[]' default gives every existing row an empty JSON array, so the contract check's
        // jsonb_typeof test passes on old data.
        migrationBuilder.AddColumn<string>("dependency_operation_ids_json", "central_sync_mutations", type: "jsonb", maxLength: 8192, nullable: false, defaultValue: "[]", schema: "jallavan");
        // Store and terminal stay nullable because rows written before this migration have no
        // origin to fill in.
        migrationBuilder.AddColumn<System.Guid>("store_id", "central_sync_mutations", type: "uuid", nullable: true, schema: "jallavan");
        migrationBuilder.AddColumn<System.Guid>("terminal_id", "central_sync_mutations", type: "uuid", nullable: true, schema: "jallavan");
        migrationBuilder.AddColumn<System.DateTimeOffset>("business_occurred_at_utc", "central_sync_changes", type: "timestamp with time zone", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP", schema: "jallavan");
        migrationBuilder.AddColumn<int>("contract_version", "central_sync_changes", type: "integer", nullable: false, defaultValue: 1, schema: "jallavan");
        migrationBuilder.AddColumn<string>("dependency_operation_ids_json", "central_sync_changes", type: "jsonb", maxLength: 8192, nullable: false, defaultValue: "[]", schema: "jallavan");
        // As on mutations, the origin ids are nullable, so existing change rows keep NULL here.
        migrationBuilder.AddColumn<System.Guid>("origin_device_id", "central_sync_changes", type: "uuid", nullable: true, schema: "jallavan");
        migrationBuilder.AddColumn<System.Guid>("origin_store_id", "central_sync_changes", type: "uuid", nullable: true, schema: "jallavan");
        migrationBuilder.AddColumn<System.Guid>("origin_terminal_id", "central_sync_changes", type: "uuid", nullable: true, schema: "jallavan");
        // The unique index on tenant_id created below limits this table to one retention row per
        // tenant. The version column is a timestamp, not a counter.
        migrationBuilder.CreateTable("central_sync_retention_states", table => new
        {
            id = table.Column<System.Guid>("uuid", nullable: false),
            tenant_id = table.Column<System.Guid>("uuid", nullable: false),
            earliest_available_sequence = table.Column<long>("bigint", nullable: false),
            updated_at_utc = table.Column<System.DateTimeOffset>("timestamp with time zone", nullable: false),
            recovery_handoff_after_sequence = table.Column<long>("bigint", nullable: false),
            version = table.Column<System.DateTimeOffset>("timestamp with time zone", nullable: false),
            created_at_utc = table.Column<System.DateTimeOffset>("timestamp with time zone", nullable: false)
        }, constraints: table =>
        {
            table.PrimaryKey("PK_central_sync_retention_states", x => x.id);
            // The check makes PostgreSQL reject negative earliest sequences on insert and update.
            table.CheckConstraint("ck_central_sync_retention_sequence", "earliest_available_sequence >= 0");
            // With Restrict, a tenant that still has a retention row cannot be deleted until that
            // row is removed.
            table.ForeignKey(name: "FK_central_sync_retention_states_tenants_tenant_id", column: x => x.tenant_id, principalSchema: "jallavan", principalTable: "tenants", principalColumn: "id", onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
        }, schema: "jallavan");
        // The column order suits queries that match tenant, store and terminal exactly and then
        // filter or sort by server_committed_at.
        migrationBuilder.CreateIndex("ix_sync_mutation_origin_time", "central_sync_mutations", new[] { "tenant_id", "store_id", "terminal_id", "server_committed_at" }, schema: "jallavan");
        // The jsonb_typeof test rejects non-array JSON such as '{}' or '5'. contract_version 3 or
        // 0 is also rejected.
        migrationBuilder.AddCheckConstraint("ck_central_sync_mutation_contract", "central_sync_mutations", "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'", schema: "jallavan");
        // This partial unique index lets each resolution operation id appear at most once per
        // tenant. Rows with a NULL id fall outside it, so any number of unresolved conflicts can
        // exist together.
        migrationBuilder.CreateIndex("IX_central_sync_conflicts_tenant_id_resolution_operation_id", "central_sync_conflicts", new[] { "tenant_id", "resolution_operation_id" }, unique: true, filter: "resolution_operation_id IS NOT NULL", schema: "jallavan");
        // This list is the four earlier kinds plus DISTRIBUTED_INVENTORY_OVERDRAW and
        // CAUSAL_DEPENDENCY.
        migrationBuilder.AddCheckConstraint("ck_central_sync_conflicts_kind", "central_sync_conflicts", "kind IN ('INVENTORY_INVARIANT','DISTRIBUTED_INVENTORY_OVERDRAW','CASH_SESSION_INVALID','PRODUCT_AUTHORITY','IMMUTABLE_EVIDENCE','CAUSAL_DEPENDENCY')", schema: "jallavan");
        migrationBuilder.CreateIndex("ix_sync_change_origin_store_sequence", "central_sync_changes", new[] { "tenant_id", "origin_store_id", "sequence" }, schema: "jallavan");
        migrationBuilder.AddCheckConstraint("ck_central_sync_change_contract", "central_sync_changes", "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'", schema: "jallavan");
        migrationBuilder.CreateIndex("IX_central_sync_retention_states_tenant_id", "central_sync_retention_states", "tenant_id", unique: true, schema: "jallavan");
        // This runs after both columns exist. A row committed before the migration ends up with
        // its own commit time, not the time the migration ran.
        migrationBuilder.Sql("UPDATE jallavan.central_sync_changes SET business_occurred_at_utc=server_committed_at; UPDATE jallavan.central_sync_mutations SET business_occurred_at_utc=server_committed_at;");
        // Both triggers run the shared preserve_identity and preserve_version functions on every
        // update of a retention row; those functions must already exist in the jallavan schema or
        // this step fails.
        migrationBuilder.Sql("CREATE TRIGGER preserve_sync_retention_identity BEFORE UPDATE ON jallavan.central_sync_retention_states FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity(); CREATE TRIGGER preserve_sync_retention_version BEFORE UPDATE ON jallavan.central_sync_retention_states FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
    }

    /// <summary>
    /// Down undoes Up roughly in reverse, ending with the restored conflict-kind check.
    /// </summary>
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its triggers, its unique tenant index and its foreign
        // key.
        migrationBuilder.DropTable("central_sync_retention_states", schema: "jallavan");
        migrationBuilder.DropIndex("ix_sync_mutation_origin_time", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropCheckConstraint("ck_central_sync_mutation_contract", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropIndex("IX_central_sync_conflicts_tenant_id_resolution_operation_id", "central_sync_conflicts", schema: "jallavan");
        // The wider check must be gone before the narrower one is added again at the end.
        migrationBuilder.DropCheckConstraint("ck_central_sync_conflicts_kind", "central_sync_conflicts", schema: "jallavan");
        migrationBuilder.DropIndex("ix_sync_change_origin_store_sequence", "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropCheckConstraint("ck_central_sync_change_contract", "central_sync_changes", schema: "jallavan");
        // Dropping these columns discards their data, including the backfilled business times and
        // any recorded dependencies.
        migrationBuilder.DropColumn("business_occurred_at_utc", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropColumn("contract_version", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropColumn("dependency_operation_ids_json", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropColumn("store_id", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropColumn("terminal_id", "central_sync_mutations", schema: "jallavan");
        migrationBuilder.DropColumn("business_occurred_at_utc", "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropColumn("contract_version", "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropColumn("dependency_operation_ids_json", "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropColumn("origin_device_id", "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropColumn("origin_store_id", "central_sync_changes", schema: "jallavan");
        migrationBuilder.DropColumn("origin_terminal_id", "central_sync_changes", schema: "jallavan");
        // PostgreSQL checks existing rows when adding this constraint, so it fails if any conflict
        // row still has one of the two kinds that Up added.
        migrationBuilder.AddCheckConstraint("ck_central_sync_conflicts_kind", "central_sync_conflicts", "kind IN ('INVENTORY_INVARIANT','CASH_SESSION_INVALID','PRODUCT_AUTHORITY','IMMUTABLE_EVIDENCE')", schema: "jallavan");
    }
}
