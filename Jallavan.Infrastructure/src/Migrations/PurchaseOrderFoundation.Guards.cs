/*
 * Installs PostgreSQL triggers for the purchase order schema through raw SQL in a migration.
 * Shared identity, version and evidence triggers are attached to groups of tables in loops.
 * Table-specific plpgsql guard functions then block deleting or altering submitted orders and
 * lines, and keep fulfillment and allocation quantities monotonic. Each guard raises SQLSTATE
 * 23514, which is PostgreSQL's check_violation code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

public partial class PurchaseOrderFoundation : Migration
{
    /// <summary>
    ///     Applies native database guards that PostgreSQL cannot be expressed as annotations: identity and
    ///     version preservation, submitted-document immutability, immutable source evidence, and monotonic
    ///     fulfillment entitlement rows.
    /// </summary>
    internal static void AddPurchaseOrderGuards(MigrationBuilder m)
    {
        // EXECUTE FUNCTION needs jallavan.preserve_identity to exist already, so this step must
        // run after that function is created.
        foreach (var table in new[] { "purchase_orders", "purchase_order_lines", "purchase_order_number_sequences", "purchase_order_mutations", "purchase_order_line_fulfillments", "receiving_line_allocation_entitlements", "purchase_order_receiving_allocations", "receiving_draft_purchase_order_allocations" })
            m.Sql("CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan." + table + " FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
        // Only these four tables get version preservation. PostgreSQL fires same-event triggers in
        // name order, so on purchase_orders preserve_identity runs first, then preserve_version,
        // then purchase_order_guard.
        foreach (var table in new[] { "purchase_orders", "purchase_order_lines", "purchase_order_line_fulfillments", "receiving_line_allocation_entitlements" })
            m.Sql("CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan." + table + " FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
        // These tables also carry preserve_identity. Because immutable_purchase_order_evidence
        // sorts first by name, the evidence check runs before it on UPDATE. Like the other loops,
        // this needs jallavan.forbid_evidence_mutation to exist before the triggers are created.
        foreach (var table in new[] { "purchase_order_mutations", "purchase_order_receiving_allocations", "receiving_draft_purchase_order_allocations" })
            m.Sql("CREATE TRIGGER immutable_purchase_order_evidence BEFORE UPDATE OR DELETE ON jallavan." + table + " FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
        // A submitted order, meaning any status other than DRAFT or READY, may still change
        // columns outside the compared list, such as its status, but never its snapshot fields. IS
        // DISTINCT FROM treats NULL to NULL as unchanged. COALESCE(NEW,OLD) returns OLD on DELETE,
        // so permitted deletes go ahead. Lines take their status from the parent order and reject
        // any update once it is submitted. Fulfillment rows can never be deleted. With an original
        // quantity of 10 and 4 received, moving to 6 passes, while 3 or 11 raises. Entitlements
        // follow the same rule.
        m.Sql(@"CREATE FUNCTION jallavan.guard_purchase_order() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' AND OLD.status NOT IN ('DRAFT','READY') THEN RAISE EXCEPTION 'Submitted Purchase Order cannot be deleted' USING ERRCODE='23514'; END IF;
  IF TG_OP='UPDATE' AND OLD.status NOT IN ('DRAFT','READY') AND (OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.store_id IS DISTINCT FROM NEW.store_id OR OLD.supplier_id IS DISTINCT FROM NEW.supplier_id OR OLD.source IS DISTINCT FROM NEW.source OR OLD.source_advisory_id IS DISTINCT FROM NEW.source_advisory_id OR OLD.currency IS DISTINCT FROM NEW.currency OR OLD.requested_delivery_date IS DISTINCT FROM NEW.requested_delivery_date OR OLD.reference IS DISTINCT FROM NEW.reference OR OLD.sequence IS DISTINCT FROM NEW.sequence OR OLD.submit_operation_id IS DISTINCT FROM NEW.submit_operation_id OR OLD.submitted_by IS DISTINCT FROM NEW.submitted_by OR OLD.submitted_at_utc IS DISTINCT FROM NEW.submitted_at_utc OR OLD.submission_channel IS DISTINCT FROM NEW.submission_channel) THEN RAISE EXCEPTION 'Submitted Purchase Order snapshot is immutable' USING ERRCODE='23514'; END IF;
  RETURN COALESCE(NEW,OLD); END $$;
CREATE TRIGGER purchase_order_guard BEFORE UPDATE OR DELETE ON jallavan.purchase_orders FOR EACH ROW EXECUTE FUNCTION jallavan.guard_purchase_order();
CREATE FUNCTION jallavan.guard_purchase_order_line() RETURNS trigger LANGUAGE plpgsql AS $$ DECLARE s text; BEGIN
  SELECT status INTO s FROM jallavan.purchase_orders WHERE id=OLD.purchase_order_id;
  IF TG_OP='DELETE' AND s NOT IN ('DRAFT','READY') THEN RAISE EXCEPTION 'Submitted Purchase Order Line cannot be deleted' USING ERRCODE='23514'; END IF;
  IF TG_OP='UPDATE' AND s NOT IN ('DRAFT','READY') THEN RAISE EXCEPTION 'Submitted Purchase Order Line is immutable' USING ERRCODE='23514'; END IF;
  RETURN COALESCE(NEW,OLD); END $$;
CREATE TRIGGER purchase_order_line_guard BEFORE UPDATE OR DELETE ON jallavan.purchase_order_lines FOR EACH ROW EXECUTE FUNCTION jallavan.guard_purchase_order_line();
CREATE FUNCTION jallavan.guard_po_fulfillment() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' OR OLD.original_ordered_quantity IS DISTINCT FROM NEW.original_ordered_quantity OR NEW.received_quantity < OLD.received_quantity OR NEW.received_quantity > NEW.original_ordered_quantity THEN RAISE EXCEPTION 'PO fulfillment evidence is immutable/monotonic' USING ERRCODE='23514'; END IF; RETURN NEW; END $$;
CREATE TRIGGER po_fulfillment_guard BEFORE UPDATE OR DELETE ON jallavan.purchase_order_line_fulfillments FOR EACH ROW EXECUTE FUNCTION jallavan.guard_po_fulfillment();
CREATE FUNCTION jallavan.guard_receiving_allocation_entitlement() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' OR OLD.original_allocatable_quantity IS DISTINCT FROM NEW.original_allocatable_quantity OR NEW.allocated_quantity < OLD.allocated_quantity OR NEW.allocated_quantity > NEW.original_allocatable_quantity THEN RAISE EXCEPTION 'Receiving allocation evidence is immutable/monotonic' USING ERRCODE='23514'; END IF; RETURN NEW; END $$;
CREATE TRIGGER receiving_allocation_entitlement_guard BEFORE UPDATE OR DELETE ON jallavan.receiving_line_allocation_entitlements FOR EACH ROW EXECUTE FUNCTION jallavan.guard_receiving_allocation_entitlement();");
    }
}
