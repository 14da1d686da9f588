/*
 * Installs database guards on the reorder participation tables when this migration runs Up: row
 * triggers that call shared jallavan functions, plus a new scope check. Up hands off to AddGuards.
 * The tables and the shared functions must already exist before the SQL runs.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814
namespace Jallavan.Infrastructure.Migrations
{
    public partial class ReorderParticipationFoundation : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
        /// the guard SQL it holds.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) => AddGuards(migrationBuilder);
        /// <summary>
        /// Sends all guard statements as one Sql operation; with suppressTransaction false they run
        /// inside the migration transaction, so on PostgreSQL a failing statement leaves none of
        /// the triggers behind.
        /// </summary>
        internal static void AddGuards(MigrationBuilder migrationBuilder)
        {
            // guard_reorder_participation_scope is defined before the trigger that uses it. An
            // update moving a row from store A to store B raises the immutable-scope exception; an
            // update that keeps tenant, store and product returns NEW unchanged.
            migrationBuilder.Sql("CREATE TRIGGER preserve_reorder_participation_identity BEFORE UPDATE OR DELETE ON jallavan.reorder_participations FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();\nCREATE TRIGGER preserve_reorder_participation_version BEFORE UPDATE ON jallavan.reorder_participations FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();\nCREATE TRIGGER immutable_reorder_participation_mutation BEFORE UPDATE OR DELETE ON jallavan.reorder_participation_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();\nCREATE TRIGGER immutable_reorder_acknowledgement BEFORE UPDATE OR DELETE ON jallavan.reorder_acknowledgements FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();\nCREATE OR REPLACE FUNCTION jallavan.guard_reorder_participation_scope() RETURNS trigger LANGUAGE plpgsql AS $body$\nBEGIN\n IF NEW.tenant_id<>OLD.tenant_id OR NEW.store_id<>OLD.store_id OR NEW.product_id<>OLD.product_id THEN RAISE EXCEPTION 'Reorder participation scope is immutable'; END IF;\n RETURN NEW;\nEND $body$;\nCREATE TRIGGER immutable_reorder_participation_scope BEFORE UPDATE ON jallavan.reorder_participations FOR EACH ROW EXECUTE FUNCTION jallavan.guard_reorder_participation_scope();", suppressTransaction: false);
        }
    }
}
#pragma warning restore CA1814
