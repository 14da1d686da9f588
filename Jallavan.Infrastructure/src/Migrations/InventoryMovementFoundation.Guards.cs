using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
public partial class InventoryMovementFoundation:Migration{
    /// <summary>
    /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
    /// the guard SQL it holds.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => AddInventoryGuards(migrationBuilder);
 internal static void AddInventoryGuards(MigrationBuilder m){
  // Identity columns on all six inventory tables are fixed once a row exists.
  foreach(string c in new[]{"inventory_balances","inventory_movements","return_disposition_allocations","inventory_tracking_policies","inventory_policy_mutations","inventory_shortages"}) m.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{c} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
  // Only balances and tracking policies carry a guarded version; the evidence tables never update.
  m.Sql("CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.inventory_balances FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
  m.Sql("CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.inventory_tracking_policies FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
  // Evidence tables reject every update and delete, so these rows can only ever be inserted.
  foreach(string d in new[]{"inventory_movements","return_disposition_allocations","inventory_policy_mutations","inventory_shortages"}) m.Sql($"CREATE TRIGGER immutable_inventory_evidence BEFORE UPDATE OR DELETE ON jallavan.{d} FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
  // Balance writes, movement inserts and shortage inserts pass only when the transaction-local
  // setting jallavan.inventory_write equals 'movement'; the missing_ok flag returns null when
  // unset, so those writes then fail with 42501 rather than an unknown-setting error. A balance
  // delete is refused even inside an authorised step, because the authorisation check runs first
  // and the delete check follows it.
  m.Sql(@"CREATE FUNCTION jallavan.authorize_inventory_balance_write() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF current_setting('jallavan.inventory_write',true) IS DISTINCT FROM 'movement' THEN
    RAISE EXCEPTION 'Inventory Balance requires an authorized Movement transaction' USING ERRCODE='42501';
  END IF;
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Inventory Balance cannot be deleted' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER inventory_balance_write_guard BEFORE INSERT OR UPDATE OR DELETE ON jallavan.inventory_balances FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_inventory_balance_write();
CREATE FUNCTION jallavan.authorize_inventory_movement_insert() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF current_setting('jallavan.inventory_write',true) IS DISTINCT FROM 'movement' THEN
    RAISE EXCEPTION 'Inventory Movement requires an authorized Inventory transaction' USING ERRCODE='42501';
  END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER inventory_movement_insert_guard BEFORE INSERT ON jallavan.inventory_movements FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_inventory_movement_insert();
CREATE TRIGGER inventory_shortage_insert_guard BEFORE INSERT ON jallavan.inventory_shortages FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_inventory_movement_insert();");}
}
#pragma warning restore
