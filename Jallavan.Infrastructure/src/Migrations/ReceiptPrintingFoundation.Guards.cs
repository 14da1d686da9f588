/*
 * Installs PostgreSQL row triggers that guard the receipt and print tables, as raw SQL queued on a
 * migration builder. Loops attach the shared identity and version triggers table by table, then
 * one batch adds delete-and-update blocks on evidence tables and defines and attaches
 * state-machine validators for print jobs and print attempts. The functions preserve_identity,
 * preserve_version and forbid_evidence_mutation are not created here and must already exist, as
 * must all eight tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

public partial class ReceiptPrintingFoundation : Migration
{
    /// <summary>
    /// Statements are queued in call order, so each function in the batch is created before the
    /// trigger that names it. Reusing a trigger name across tables is legal because PostgreSQL
    /// scopes trigger names per table.
    /// </summary>
    internal static void AddReceiptPrintingGuards(MigrationBuilder m)
    {
        // All eight tables get identity protection; the function jallavan.preserve_identity must
        // already exist when this runs, or CREATE TRIGGER fails.
        foreach (var t in new[] { "receipt_store_configurations", "receipt_number_sequences", "receipts", "receipt_mutations", "printer_targets", "print_jobs", "print_attempts", "print_mutations" })
            m.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{t} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
        // Only these four tables get version protection; receipts and the three mutation tables
        // are covered by the evidence triggers below instead.
        foreach (var t in new[] { "receipt_store_configurations", "printer_targets", "print_jobs", "print_attempts" })
            m.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{t} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
        // Every rejection uses SQLSTATE 23514, check_violation. Frozen columns are compared with
        // IS DISTINCT FROM, so NULL staying NULL counts as unchanged while NULL becoming a value
        // is caught. Allowed job moves: claiming from PENDING or FAILED into PROCESSING must raise
        // attempt_count by exactly one (2 to 3). Lease recovery from PROCESSING to PROCESSING
        // needs the same increment, plus a claimed_at later than the old one and not before the
        // old lease_expires_at. Finishing into COMPLETED or FAILED, and FAILED to FAILED, keep the
        // count. Anything else, including any change out of COMPLETED, raises. An attempt may only
        // leave PROCESSING for COMPLETED, FAILED or EXPIRED, so a settled attempt never changes
        // again.
        m.Sql(@"CREATE TRIGGER immutable_receipt BEFORE UPDATE OR DELETE ON jallavan.receipts FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();
CREATE TRIGGER immutable_receipt_mutation BEFORE UPDATE OR DELETE ON jallavan.receipt_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();
CREATE TRIGGER immutable_print_mutation BEFORE UPDATE OR DELETE ON jallavan.print_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();

CREATE FUNCTION jallavan.validate_print_job_transition() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Print Job history cannot be deleted' USING ERRCODE='23514'; END IF;
  IF NEW.tenant_id IS DISTINCT FROM OLD.tenant_id OR NEW.store_id IS DISTINCT FROM OLD.store_id OR NEW.terminal_id IS DISTINCT FROM OLD.terminal_id
     OR NEW.receipt_id IS DISTINCT FROM OLD.receipt_id OR NEW.type IS DISTINCT FROM OLD.type OR NEW.operation_id IS DISTINCT FROM OLD.operation_id
     OR NEW.is_reprint IS DISTINCT FROM OLD.is_reprint OR NEW.initial_target_id IS DISTINCT FROM OLD.initial_target_id
     OR NEW.initial_target_reference_snapshot IS DISTINCT FROM OLD.initial_target_reference_snapshot OR NEW.actor IS DISTINCT FROM OLD.actor
     OR NEW.reason IS DISTINCT FROM OLD.reason OR NEW.requested_at IS DISTINCT FROM OLD.requested_at OR NEW.created_at IS DISTINCT FROM OLD.created_at
  THEN RAISE EXCEPTION 'Immutable Print Job evidence changed' USING ERRCODE='23514'; END IF;
  IF OLD.state IN ('PENDING','FAILED') AND NEW.state='PROCESSING' THEN
    IF NEW.attempt_count<>OLD.attempt_count+1 THEN RAISE EXCEPTION 'Claim must increment attempt count exactly once' USING ERRCODE='23514'; END IF;
  ELSIF OLD.state='PROCESSING' AND NEW.state='PROCESSING' THEN
    IF NEW.attempt_count<>OLD.attempt_count+1 OR NEW.claimed_at<=OLD.claimed_at OR NEW.claimed_at<OLD.lease_expires_at
    THEN RAISE EXCEPTION 'Lease recovery must replace an expired claim and increment attempt count exactly once' USING ERRCODE='23514'; END IF;
  ELSIF OLD.state='PROCESSING' AND NEW.state IN ('COMPLETED','FAILED') THEN
    IF NEW.attempt_count<>OLD.attempt_count THEN RAISE EXCEPTION 'Completion cannot alter attempt count' USING ERRCODE='23514'; END IF;
  ELSIF OLD.state='FAILED' AND NEW.state='FAILED' THEN
    IF NEW.attempt_count<>OLD.attempt_count THEN RAISE EXCEPTION 'Failure cannot alter attempt count' USING ERRCODE='23514'; END IF;
  ELSE RAISE EXCEPTION 'Invalid Print Job transition % to %',OLD.state,NEW.state USING ERRCODE='23514'; END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER valid_print_job_transition BEFORE UPDATE OR DELETE ON jallavan.print_jobs FOR EACH ROW EXECUTE FUNCTION jallavan.validate_print_job_transition();

CREATE FUNCTION jallavan.validate_print_attempt_transition() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Print Attempt history cannot be deleted' USING ERRCODE='23514'; END IF;
  IF NEW.tenant_id IS DISTINCT FROM OLD.tenant_id OR NEW.store_id IS DISTINCT FROM OLD.store_id OR NEW.print_job_id IS DISTINCT FROM OLD.print_job_id
     OR NEW.receipt_id IS DISTINCT FROM OLD.receipt_id OR NEW.printer_target_id IS DISTINCT FROM OLD.printer_target_id
     OR NEW.printer_role IS DISTINCT FROM OLD.printer_role OR NEW.target_reference_snapshot IS DISTINCT FROM OLD.target_reference_snapshot
     OR NEW.attempt_number IS DISTINCT FROM OLD.attempt_number OR NEW.claimant IS DISTINCT FROM OLD.claimant
     OR NEW.claimed_at IS DISTINCT FROM OLD.claimed_at OR NEW.lease_expires_at IS DISTINCT FROM OLD.lease_expires_at OR NEW.created_at IS DISTINCT FROM OLD.created_at
  THEN RAISE EXCEPTION 'Immutable Print Attempt evidence changed' USING ERRCODE='23514'; END IF;
  IF OLD.state<>'PROCESSING' OR NEW.state NOT IN ('COMPLETED','FAILED','EXPIRED') THEN
    RAISE EXCEPTION 'Invalid Print Attempt transition % to %',OLD.state,NEW.state USING ERRCODE='23514';
  END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER valid_print_attempt_transition BEFORE UPDATE OR DELETE ON jallavan.print_attempts FOR EACH ROW EXECUTE FUNCTION jallavan.validate_print_attempt_transition();");
    }
}
