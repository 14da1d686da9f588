/*
 * Builds PostgreSQL row-level triggers that protect the goods-receiving tables in the jallavan
 * schema, issuing raw SQL through MigrationBuilder.Sql. Three loops attach the shared trigger
 * functions preserve_identity, preserve_version and forbid_evidence_mutation to fixed lists of
 * tables. One SQL batch then creates a guard function for each of five tables, plus one shared by
 * the draft lines, and attaches each of them. Those three shared functions must already exist in
 * the jallavan schema when these statements run, because CREATE TRIGGER fails on a missing
 * function. Every trigger is BEFORE and FOR EACH ROW, so a raised exception aborts the statement
 * before the row changes.
 */
#nullable disable
#pragma warning disable CA1814,MA0051
using Microsoft.EntityFrameworkCore;using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;
namespace Jallavan.Infrastructure.Migrations;
public partial class GoodsReceivingFoundation:Migration{
 /// <summary>
 /// Adds the triggers to an existing MigrationBuilder and returns nothing. Every Sql call passes
 /// suppressTransaction false, so each statement runs inside the migration's transaction. If any
 /// trigger or function fails to create, it rolls back with the rest of that transaction. Running
 /// the method twice in the same database fails, because CREATE TRIGGER and CREATE FUNCTION are
 /// used without OR REPLACE or IF NOT EXISTS.
 /// </summary>
 internal static void AddReceivingGuards(MigrationBuilder migrationBuilder){
  // All eleven receiving tables get preserve_identity. Trigger names only need to be unique per
  // table in PostgreSQL, so reusing the name preserve_identity on each table does not collide.
  var tables=new[]{"document_assets","recognition_jobs","receiving_drafts","receiving_draft_lines","receiving_draft_lots","receiving_number_sequences","goods_receivings","goods_receiving_lines","received_lots","receiving_mutations","receiving_draft_mutations"};
  // Table names come from the fixed array and are joined straight into the statement under the
  // jallavan schema. A name added here must match an existing table in that schema exactly. When
  // several BEFORE UPDATE triggers sit on one table, PostgreSQL fires them in alphabetical order
  // by name. On document_assets, for example, document_asset_guard runs first, then
  // preserve_identity, then preserve_version.
  foreach(var table in tables)migrationBuilder.Sql("CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan."+table+" FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();",suppressTransaction:false);
  // preserve_version goes only on the six mutable-state tables. The four evidence tables on the
  // next line and receiving_number_sequences are left out, so they get identity preservation but
  // no version trigger.
  foreach(var table in new[]{"document_assets","recognition_jobs","receiving_drafts","receiving_draft_lines","receiving_draft_lots","received_lots"})migrationBuilder.Sql("CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan."+table+" FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();",suppressTransaction:false);
  // These four tables fire on DELETE as well as UPDATE, while the two loops above fire on UPDATE
  // only. On goods_receivings, immutable_receiving_evidence sorts before preserve_identity, so it
  // fires first on an update. Any exception it raises stops the row change before later triggers
  // run.
  foreach(var table in new[]{"goods_receivings","goods_receiving_lines","receiving_mutations","receiving_draft_mutations"})migrationBuilder.Sql("CREATE TRIGGER immutable_receiving_evidence BEFORE UPDATE OR DELETE ON jallavan."+table+" FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();",suppressTransaction:false);
  // Every guard raises SQLSTATE 23514 (check_violation), so callers see the rejection as a
  // constraint violation. A completed recognition job keeps its result fields frozen.
  // apply_operation_id and applied_at are frozen only once apply_operation_id is set, so a
  // completed job can still be applied once. A FINALIZED or CANCELLED draft rejects every update,
  // including a change back to another status. The two child guards read the parent draft's
  // status, reaching it through the draft line for lots. If no parent row matches, state stays
  // NULL, the IN test is not true, and the write goes through. INSERT takes its keys from NEW and
  // UPDATE or DELETE from OLD. COALESCE(NEW,OLD) returns the row that lets the operation proceed.
  // A received lot freezes its received evidence and status. remaining_quantity may change while
  // the session setting jallavan.lot_write is 'allocation', for example after SET LOCAL
  // jallavan.lot_write = 'allocation' inside the allocating transaction.
  migrationBuilder.Sql("""
CREATE FUNCTION jallavan.guard_document_asset() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Document Asset metadata uses lifecycle, not delete' USING ERRCODE='23514'; END IF;
  IF OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.store_id IS DISTINCT FROM NEW.store_id OR OLD.kind IS DISTINCT FROM NEW.kind OR OLD.original_filename IS DISTINCT FROM NEW.original_filename OR OLD.mime_type IS DISTINCT FROM NEW.mime_type OR OLD.sha256 IS DISTINCT FROM NEW.sha256 OR OLD.size_bytes IS DISTINCT FROM NEW.size_bytes OR OLD.storage_key IS DISTINCT FROM NEW.storage_key OR OLD.create_operation_id IS DISTINCT FROM NEW.create_operation_id OR OLD.uploaded_at IS DISTINCT FROM NEW.uploaded_at THEN RAISE EXCEPTION 'Document Asset identity/content evidence is immutable' USING ERRCODE='23514'; END IF; RETURN NEW; END $$;
CREATE TRIGGER document_asset_guard BEFORE UPDATE OR DELETE ON jallavan.document_assets FOR EACH ROW EXECUTE FUNCTION jallavan.guard_document_asset();

CREATE FUNCTION jallavan.guard_recognition_job() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Recognition evidence cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.status='COMPLETED' AND (
     OLD.status IS DISTINCT FROM NEW.status OR OLD.canonical_result IS DISTINCT FROM NEW.canonical_result OR
     OLD.error_code IS DISTINCT FROM NEW.error_code OR OLD.started_at IS DISTINCT FROM NEW.started_at OR
     OLD.completed_at IS DISTINCT FROM NEW.completed_at OR OLD.result_schema_version IS DISTINCT FROM NEW.result_schema_version OR
     (OLD.apply_operation_id IS NOT NULL AND (OLD.apply_operation_id IS DISTINCT FROM NEW.apply_operation_id OR OLD.applied_at IS DISTINCT FROM NEW.applied_at))
  ) THEN RAISE EXCEPTION 'Completed Recognition result evidence is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.draft_id IS DISTINCT FROM NEW.draft_id OR OLD.asset_id IS DISTINCT FROM NEW.asset_id OR OLD.operation_id IS DISTINCT FROM NEW.operation_id OR OLD.provider IS DISTINCT FROM NEW.provider OR OLD.provider_version IS DISTINCT FROM NEW.provider_version OR OLD.result_schema_version IS DISTINCT FROM NEW.result_schema_version OR OLD.started_at IS DISTINCT FROM NEW.started_at THEN RAISE EXCEPTION 'Recognition identity is immutable' USING ERRCODE='23514'; END IF; RETURN NEW; END $$;
CREATE TRIGGER recognition_job_guard BEFORE UPDATE OR DELETE ON jallavan.recognition_jobs FOR EACH ROW EXECUTE FUNCTION jallavan.guard_recognition_job();

CREATE FUNCTION jallavan.guard_receiving_draft() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Receiving Draft cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.status IN ('FINALIZED','CANCELLED') THEN RAISE EXCEPTION 'Closed Receiving Draft is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.store_id IS DISTINCT FROM NEW.store_id OR OLD.source_type IS DISTINCT FROM NEW.source_type OR OLD.create_operation_id IS DISTINCT FROM NEW.create_operation_id OR OLD.primary_asset_id IS DISTINCT FROM NEW.primary_asset_id THEN RAISE EXCEPTION 'Receiving Draft identity/source is immutable' USING ERRCODE='23514'; END IF; RETURN NEW; END $$;
CREATE TRIGGER receiving_draft_guard BEFORE UPDATE OR DELETE ON jallavan.receiving_drafts FOR EACH ROW EXECUTE FUNCTION jallavan.guard_receiving_draft();

CREATE FUNCTION jallavan.guard_receiving_draft_child() RETURNS trigger LANGUAGE plpgsql AS $$ DECLARE state text; tenant uuid; draft uuid; BEGIN
  IF TG_OP='INSERT' THEN tenant:=NEW.tenant_id; draft:=NEW.draft_id; ELSE tenant:=OLD.tenant_id; draft:=OLD.draft_id; END IF;
  SELECT status INTO state FROM jallavan.receiving_drafts WHERE tenant_id=tenant AND id=draft;
  IF state IN ('FINALIZED','CANCELLED') THEN RAISE EXCEPTION 'Closed Receiving Draft evidence is immutable' USING ERRCODE='23514'; END IF; RETURN COALESCE(NEW,OLD); END $$;
CREATE TRIGGER receiving_draft_line_guard BEFORE INSERT OR UPDATE OR DELETE ON jallavan.receiving_draft_lines FOR EACH ROW EXECUTE FUNCTION jallavan.guard_receiving_draft_child();

CREATE FUNCTION jallavan.guard_receiving_draft_lot() RETURNS trigger LANGUAGE plpgsql AS $$ DECLARE state text; tenant uuid; line uuid; BEGIN
  IF TG_OP='INSERT' THEN tenant:=NEW.tenant_id; line:=NEW.draft_line_id; ELSE tenant:=OLD.tenant_id; line:=OLD.draft_line_id; END IF;
  SELECT d.status INTO state FROM jallavan.receiving_drafts d JOIN jallavan.receiving_draft_lines l ON l.tenant_id=d.tenant_id AND l.draft_id=d.id WHERE l.tenant_id=tenant AND l.id=line;
  IF state IN ('FINALIZED','CANCELLED') THEN RAISE EXCEPTION 'Closed Receiving Draft lot is immutable' USING ERRCODE='23514'; END IF; RETURN COALESCE(NEW,OLD); END $$;
CREATE TRIGGER receiving_draft_lot_guard BEFORE INSERT OR UPDATE OR DELETE ON jallavan.receiving_draft_lots FOR EACH ROW EXECUTE FUNCTION jallavan.guard_receiving_draft_lot();

CREATE FUNCTION jallavan.guard_received_lot() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Received Lot cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.store_id IS DISTINCT FROM NEW.store_id OR OLD.product_id IS DISTINCT FROM NEW.product_id OR OLD.receiving_id IS DISTINCT FROM NEW.receiving_id OR OLD.receiving_line_id IS DISTINCT FROM NEW.receiving_line_id OR OLD.received_quantity IS DISTINCT FROM NEW.received_quantity OR OLD.expiry_date IS DISTINCT FROM NEW.expiry_date OR OLD.supplier_lot_number IS DISTINCT FROM NEW.supplier_lot_number OR OLD.authority IS DISTINCT FROM NEW.authority OR OLD.status IS DISTINCT FROM NEW.status THEN RAISE EXCEPTION 'Received Lot identity/received evidence is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.remaining_quantity IS DISTINCT FROM NEW.remaining_quantity AND current_setting('jallavan.lot_write',true) IS DISTINCT FROM 'allocation' THEN RAISE EXCEPTION 'Lot RemainingQuantity requires authorized allocation' USING ERRCODE='23514'; END IF; RETURN NEW; END $$;
CREATE TRIGGER received_lot_guard BEFORE UPDATE OR DELETE ON jallavan.received_lots FOR EACH ROW EXECUTE FUNCTION jallavan.guard_received_lot();
""",suppressTransaction:false);
 }
}
