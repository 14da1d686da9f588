/*
 * Adds PostgreSQL row triggers to reorder policies and their mutation records, sent as one raw SQL
 * batch through the migration builder.
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace Jallavan.Infrastructure.Migrations
{
    public partial class ReorderFoundation : Migration
    {
        /// <summary>
        /// The first three triggers name functions this batch does not create, so PostgreSQL
        /// rejects them unless those functions already exist when this runs.
        /// </summary>
        internal static void AddGuards(MigrationBuilder migrationBuilder)
        {
            // Nullable store_id and product_id use IS DISTINCT FROM because <> against NULL yields
            // NULL, so NULL to 5 would slip through; false keeps the migration transaction.
            migrationBuilder.Sql(@"CREATE TRIGGER preserve_identity BEFORE UPDATE OR DELETE ON jallavan.reorder_policies FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();
CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.reorder_policies FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();
CREATE TRIGGER immutable_reorder_policy_mutation BEFORE UPDATE OR DELETE ON jallavan.reorder_policy_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();
CREATE OR REPLACE FUNCTION jallavan.guard_reorder_policy_identity() RETURNS trigger LANGUAGE plpgsql AS $body$
BEGIN
  IF NEW.tenant_id<>OLD.tenant_id OR NEW.scope<>OLD.scope OR NEW.store_id IS DISTINCT FROM OLD.store_id OR NEW.product_id IS DISTINCT FROM OLD.product_id OR NEW.create_operation_id<>OLD.create_operation_id THEN
    RAISE EXCEPTION 'Reorder Policy identity is immutable';
  END IF;
  RETURN NEW;
END $body$;
CREATE TRIGGER immutable_reorder_policy_identity BEFORE UPDATE ON jallavan.reorder_policies FOR EACH ROW EXECUTE FUNCTION jallavan.guard_reorder_policy_identity();",false);
        }
    }
}
