/*
 * Installs PostgreSQL guards for the return and exchange tables by running raw SQL through one
 * static helper that takes the migration's MigrationBuilder. It adds a global unique index, then
 * attaches shared identity, version and evidence triggers to fixed table lists. Last, it defines
 * entitlement transition validators and a tenant-link validator, each created just before the
 * triggers that call it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ReturnExchangeFoundation : Migration
    {
        /// <summary>
        /// Installs database-side guards for returns and exchanges, so every writer gets the same
        /// rules even when it bypasses the application. The functions preserve_identity,
        /// preserve_version and forbid_evidence_mutation must already exist in the jallavan schema,
        /// because CREATE TRIGGER fails otherwise.
        /// </summary>
        internal static void AddReturnExchangeGuards(MigrationBuilder m)
        {
            // The index covers operation_id alone, with no tenant column, so a given operation id
            // can be recorded once across all tenants; a repeat insert fails with a unique
            // violation. PostgreSQL treats NULLs as distinct here, so several NULL ids are
            // allowed.
            m.Sql("CREATE UNIQUE INDEX ux_return_operation_global ON jallavan.return_transactions(operation_id);");
            // Table names come from this fixed array and are interpolated into the SQL. The same
            // trigger name can be reused on every table because PostgreSQL scopes trigger names to
            // their table.
            foreach (var table in new[]{"return_number_sequences","return_entitlements","return_portion_entitlements","return_transactions","return_lines","return_portion_allocations","return_drs_allocations","exchange_new_lines","exchange_new_portions","return_settlements","return_approvals","return_documents","return_mutations"})
                m.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
            // Only the two entitlement tables get version preservation. Together with
            // return_number_sequences, they are also the only tables left out of the evidence list
            // below, so they stay updatable.
            foreach (var table in new[]{"return_entitlements","return_portion_entitlements"})
                m.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
            // These ten tables reject every UPDATE and DELETE through forbid_evidence_mutation.
            // PostgreSQL fires BEFORE triggers on one table in name order, so
            // immutable_return_evidence runs before preserve_identity.
            foreach (var table in new[]{"return_transactions","return_lines","return_portion_allocations","return_drs_allocations","exchange_new_lines","exchange_new_portions","return_settlements","return_approvals","return_documents","return_mutations"})
                m.Sql($"CREATE TRIGGER immutable_return_evidence BEFORE UPDATE OR DELETE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
            // The DELETE test comes first because NEW is null on delete, and every delete is
            // refused with 23514 (check_violation). On UPDATE, the owning keys and original
            // quantities are frozen, and the returned counters may only stay the same or grow. For
            // example, returned_quantity 3 → 5 passes, while 3 → 2 raises.
            m.Sql("""
CREATE FUNCTION jallavan.validate_return_entitlement_transition() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Return entitlement cannot be deleted' USING ERRCODE='23514'; END IF;
  IF NEW.tenant_id IS DISTINCT FROM OLD.tenant_id OR NEW.sale_id IS DISTINCT FROM OLD.sale_id OR NEW.sale_line_id IS DISTINCT FROM OLD.sale_line_id OR NEW.original_quantity IS DISTINCT FROM OLD.original_quantity OR NEW.original_drs_quantity IS DISTINCT FROM OLD.original_drs_quantity OR NEW.returned_quantity < OLD.returned_quantity OR NEW.returned_drs_quantity < OLD.returned_drs_quantity THEN RAISE EXCEPTION 'Invalid Return entitlement transition' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER valid_return_entitlement BEFORE UPDATE OR DELETE ON jallavan.return_entitlements FOR EACH ROW EXECUTE FUNCTION jallavan.validate_return_entitlement_transition();
CREATE FUNCTION jallavan.validate_return_portion_entitlement_transition() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Return portion entitlement cannot be deleted' USING ERRCODE='23514'; END IF;
  IF NEW.tenant_id IS DISTINCT FROM OLD.tenant_id OR NEW.sale_id IS DISTINCT FROM OLD.sale_id OR NEW.sale_line_id IS DISTINCT FROM OLD.sale_line_id OR NEW.sale_pricing_portion_id IS DISTINCT FROM OLD.sale_pricing_portion_id OR NEW.original_quantity IS DISTINCT FROM OLD.original_quantity OR NEW.returned_quantity < OLD.returned_quantity THEN RAISE EXCEPTION 'Invalid Return portion entitlement transition' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER valid_return_portion_entitlement BEFORE UPDATE OR DELETE ON jallavan.return_portion_entitlements FOR EACH ROW EXECUTE FUNCTION jallavan.validate_return_portion_entitlement_transition();
""");
            // One function serves four tables by branching on TG_TABLE_NAME. It reads columns
            // through to_jsonb(NEW)->>'name', so the body still runs on tables that lack a column
            // used in another branch. Each branch requires the referenced sale line or pricing
            // portion to exist under the row's own tenant_id, or it raises 23503. A row of tenant
            // A pointing at tenant B's sale line therefore fails, as does a missing target. Only
            // return_lines skips the check when its link is NULL.
            m.Sql("""
CREATE FUNCTION jallavan.validate_return_tenant_links() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_TABLE_NAME='return_portion_entitlements' AND NOT EXISTS (SELECT 1 FROM jallavan.sale_pricing_portions p WHERE p.id=(to_jsonb(NEW)->>'sale_pricing_portion_id')::uuid AND p.tenant_id=NEW.tenant_id) THEN RAISE EXCEPTION 'Cross-tenant Sale portion link' USING ERRCODE='23503'; END IF;
  IF TG_TABLE_NAME='return_lines' AND to_jsonb(NEW)->>'original_sale_line_id' IS NOT NULL AND NOT EXISTS (SELECT 1 FROM jallavan.sale_lines l WHERE l.id=(to_jsonb(NEW)->>'original_sale_line_id')::uuid AND l.tenant_id=NEW.tenant_id) THEN RAISE EXCEPTION 'Cross-tenant Sale Line link' USING ERRCODE='23503'; END IF;
  IF TG_TABLE_NAME='return_portion_allocations' AND NOT EXISTS (SELECT 1 FROM jallavan.sale_pricing_portions p WHERE p.id=(to_jsonb(NEW)->>'original_sale_pricing_portion_id')::uuid AND p.tenant_id=NEW.tenant_id) THEN RAISE EXCEPTION 'Cross-tenant Return allocation link' USING ERRCODE='23503'; END IF;
  IF TG_TABLE_NAME='return_drs_allocations' AND NOT EXISTS (SELECT 1 FROM jallavan.sale_lines l WHERE l.id=(to_jsonb(NEW)->>'original_sale_line_id')::uuid AND l.tenant_id=NEW.tenant_id) THEN RAISE EXCEPTION 'Cross-tenant DRS link' USING ERRCODE='23503'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER return_tenant_links BEFORE INSERT OR UPDATE ON jallavan.return_portion_entitlements FOR EACH ROW EXECUTE FUNCTION jallavan.validate_return_tenant_links();
CREATE TRIGGER return_tenant_links BEFORE INSERT OR UPDATE ON jallavan.return_lines FOR EACH ROW EXECUTE FUNCTION jallavan.validate_return_tenant_links();
CREATE TRIGGER return_tenant_links BEFORE INSERT OR UPDATE ON jallavan.return_portion_allocations FOR EACH ROW EXECUTE FUNCTION jallavan.validate_return_tenant_links();
CREATE TRIGGER return_tenant_links BEFORE INSERT OR UPDATE ON jallavan.return_drs_allocations FOR EACH ROW EXECUTE FUNCTION jallavan.validate_return_tenant_links();
""");
        }
    }
}
