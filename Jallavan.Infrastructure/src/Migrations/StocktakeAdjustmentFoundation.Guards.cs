/*
 * Installs PostgreSQL triggers that make stocktake and inventory tracking epoch records in the
 * jallavan schema append-only or write-once. One static helper on the partial migration sends
 * every statement through MigrationBuilder.Sql. It attaches shared guard functions to several
 * tables and defines table-specific plpgsql guards inline. Every rejection raises SQLSTATE 23514,
 * the check-violation code, so callers see it as a failed CHECK constraint.
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace Jallavan.Infrastructure.Migrations;
public partial class StocktakeAdjustmentFoundation:Migration{
 /// <summary>
 /// CREATE TRIGGER fails unless its function already exists, so preserve_identity,
 /// preserve_version, forbid_evidence_mutation and authorize_inventory_movement_insert must be
 /// defined before this runs. Each inline function is created just ahead of its trigger. Trigger
 /// names repeat across tables, which PostgreSQL allows because trigger names are scoped per table.
 /// A session can become COMMITTED only with commit_operation_id set, and is frozen afterwards.
 /// Lines and new count attempts follow the parent session's status. If that session row is
 /// missing, session_status stays null, the IN test is not true, and the write goes through. An
 /// epoch's baseline_movement_id may go from null to a value once, then never change.
 /// </summary>
 internal static void AddStocktakeGuards(MigrationBuilder m){foreach(var t in new[]{"inventory_tracking_epochs","stocktake_sessions","stocktake_lines","stocktake_count_attempts","stocktake_approvals","manual_inventory_adjustments","inventory_rebaselines","inventory_shortage_resolutions"})m.Sql("CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan."+t+" FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");foreach(var t in new[]{"stocktake_sessions","stocktake_lines"})m.Sql("CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan."+t+" FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");foreach(var t in new[]{"stocktake_count_attempts","stocktake_approvals","manual_inventory_adjustments","inventory_rebaselines","inventory_shortage_resolutions"})m.Sql("CREATE TRIGGER immutable_stocktake_evidence BEFORE UPDATE OR DELETE ON jallavan."+t+" FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");m.Sql("""
CREATE FUNCTION jallavan.guard_stocktake_session() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Stocktake Session cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.status IN ('COMMITTED','CANCELLED') THEN RAISE EXCEPTION 'Final Stocktake Session is immutable' USING ERRCODE='23514'; END IF;
  IF NEW.status='COMMITTED' AND NEW.commit_operation_id IS NULL THEN RAISE EXCEPTION 'Committed Stocktake requires operation evidence' USING ERRCODE='23514'; END IF;
  IF NEW.status='CANCELLED' AND NEW.cancel_operation_id IS NULL THEN RAISE EXCEPTION 'Cancelled Stocktake requires operation evidence' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER stocktake_session_guard BEFORE UPDATE OR DELETE ON jallavan.stocktake_sessions FOR EACH ROW EXECUTE FUNCTION jallavan.guard_stocktake_session();

CREATE FUNCTION jallavan.guard_stocktake_line() RETURNS trigger LANGUAGE plpgsql AS $$
DECLARE session_status text;
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Stocktake Line cannot be deleted' USING ERRCODE='23514'; END IF;
  SELECT status INTO session_status FROM jallavan.stocktake_sessions WHERE id=OLD.session_id;
  IF session_status IN ('COMMITTED','CANCELLED') THEN RAISE EXCEPTION 'Final Stocktake Line is immutable' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER stocktake_line_guard BEFORE UPDATE OR DELETE ON jallavan.stocktake_lines FOR EACH ROW EXECUTE FUNCTION jallavan.guard_stocktake_line();

CREATE FUNCTION jallavan.guard_count_attempt_insert() RETURNS trigger LANGUAGE plpgsql AS $$
DECLARE session_status text;
BEGIN
  SELECT status INTO session_status FROM jallavan.stocktake_sessions WHERE id=NEW.session_id;
  IF session_status IN ('COMMITTED','CANCELLED') THEN RAISE EXCEPTION 'Final Stocktake does not accept Count Attempts' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER stocktake_count_attempt_insert_guard BEFORE INSERT ON jallavan.stocktake_count_attempts FOR EACH ROW EXECUTE FUNCTION jallavan.guard_count_attempt_insert();

CREATE FUNCTION jallavan.guard_tracking_epoch() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Tracking Epoch cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.status='CLOSED' THEN RAISE EXCEPTION 'Closed Tracking Epoch is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.baseline_movement_id IS NOT NULL AND NEW.baseline_movement_id IS DISTINCT FROM OLD.baseline_movement_id THEN RAISE EXCEPTION 'Epoch baseline link is immutable' USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER tracking_epoch_guard BEFORE UPDATE OR DELETE ON jallavan.inventory_tracking_epochs FOR EACH ROW EXECUTE FUNCTION jallavan.guard_tracking_epoch();
CREATE TRIGGER tracking_epoch_insert_guard BEFORE INSERT ON jallavan.inventory_tracking_epochs FOR EACH ROW EXECUTE FUNCTION jallavan.authorize_inventory_movement_insert();
""");}}
