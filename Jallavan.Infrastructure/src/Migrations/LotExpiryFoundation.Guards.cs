using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NpgsqlTypes;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class LotExpiryFoundation : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
        /// the guard SQL it holds.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) => AddGuards(migrationBuilder);
        
        /// <summary>
        /// Installs row-level guards on the lot tables. It relies on jallavan.preserve_identity,
        /// jallavan.preserve_version and jallavan.forbid_evidence_mutation already existing. CREATE
        /// TRIGGER fails if any of these functions is absent.
        /// </summary>
        internal static void AddGuards(MigrationBuilder m)
        {
            // Identity is protected against both UPDATE and DELETE. A row in these tables can
            // never be removed once written.
            foreach (var t in new[] { "lot_policies", "lot_authorities", "lot_authority_epochs", "inventory_lots", "lot_projections", "unlotted_projections" })
                m.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE OR DELETE ON jallavan.{t} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
            // The version guard covers only UPDATE. Inserts and deletes on these tables are left
            // to the other triggers.
            foreach (var t in new[] { "lot_policies", "lot_authorities", "lot_projections", "unlotted_projections" })
                m.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{t} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
            // Evidence rows are append-only. Both UPDATE and DELETE go through
            // forbid_evidence_mutation.
            foreach (var t in new[] { "lot_policy_mutations", "lot_quantity_effects", "lot_baselines", "lot_baseline_allocations", "stocktake_lot_count_attempts", "expiry_disposals" })
                m.Sql($"CREATE TRIGGER immutable_lot_evidence BEFORE UPDATE OR DELETE ON jallavan.{t} FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
            // The session flag jallavan.lot_write must equal 'effect' for any projection or effect
            // write. current_setting(...,true) yields NULL when the flag is unset, and IS DISTINCT
            // FROM rejects NULL as well. On DELETE the flag is checked first, so an unauthorised
            // delete raises 42501 rather than 23514.
            m.Sql("""
CREATE FUNCTION jallavan.authorize_lot_projection_write() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF current_setting('jallavan.lot_write',true) IS DISTINCT FROM 'effect' THEN
    RAISE EXCEPTION 'Lot projection requires an authorized Lot effect transaction' USING ERRCODE='42501';
  END IF;
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Lot projection cannot be deleted' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER lot_projection_write_guard BEFORE INSERT OR UPDATE OR DELETE ON jallavan.lot_projections FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_lot_projection_write();
CREATE TRIGGER unlotted_projection_write_guard BEFORE INSERT OR UPDATE OR DELETE ON jallavan.unlotted_projections FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_lot_projection_write();
CREATE TRIGGER lot_effect_insert_guard BEFORE INSERT ON jallavan.lot_quantity_effects FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_lot_projection_write();
CREATE FUNCTION jallavan.guard_inventory_lot_identity() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF NEW.tenant_id<>OLD.tenant_id OR NEW.store_id<>OLD.store_id OR NEW.product_id<>OLD.product_id OR NEW.source<>OLD.source OR NEW.expiry_date IS DISTINCT FROM OLD.expiry_date OR NEW.supplier_lot_number IS DISTINCT FROM OLD.supplier_lot_number OR NEW.received_lot_id IS DISTINCT FROM OLD.received_lot_id OR NEW.create_operation_id<>OLD.create_operation_id THEN
    RAISE EXCEPTION 'Inventory Lot identity/source evidence is immutable' USING ERRCODE='23514';
  END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER immutable_inventory_lot_identity BEFORE UPDATE ON jallavan.inventory_lots FOR EACH ROW EXECUTE FUNCTION jallavan.guard_inventory_lot_identity();
CREATE FUNCTION jallavan.guard_advisory_lot_reference() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF NEW.lot_id IS DISTINCT FROM OLD.lot_id THEN RAISE EXCEPTION 'Advisory Lot evidence is immutable' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER immutable_advisory_lot_reference BEFORE UPDATE ON jallavan.commercial_advisories FOR EACH ROW EXECUTE FUNCTION jallavan.guard_advisory_lot_reference();
""");
        }
    }
}
