/*
 * Installs PostgreSQL row triggers in the jallavan schema that protect the commercial-intelligence
 * policy and advisory tables and their two mutation tables. Shared trigger functions are attached
 * first: identity on all four tables, version on the two main tables, and full update/delete
 * blocking on the mutation tables. The last batch creates a plpgsql guard function and its trigger
 * for each main table. Each guard is created before the trigger that uses it, so that batch's
 * order matters.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Jallavan.Infrastructure.Migrations
{
    public partial class CommercialIntelligenceFoundation : Migration
    {
        /// <summary>
        /// Every statement is a plain CREATE with no OR REPLACE or IF NOT EXISTS, so none of these
        /// triggers or guard functions may exist yet when this runs.
        /// </summary>
        internal static void AddCommercialIntelligenceGuards(MigrationBuilder m)
        {
            // These trigger functions must already exist in the jallavan schema when this runs, or
            // CREATE TRIGGER fails.
            foreach (var c in new[] { "commercial_intelligence_policies", "commercial_policy_mutations", "commercial_advisories", "commercial_advisory_mutations" })
                m.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{c} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
            // The mutation tables get no version trigger, because the next loop already rejects
            // every UPDATE on them.
            foreach (var c in new[] { "commercial_intelligence_policies", "commercial_advisories" })
                m.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{c} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
            // Rejecting UPDATE and DELETE leaves INSERT as the only allowed write, so mutation
            // rows are append-only.
            foreach (var c in new[] { "commercial_policy_mutations", "commercial_advisory_mutations" })
                m.Sql($"CREATE TRIGGER immutable_commercial_audit BEFORE UPDATE OR DELETE ON jallavan.{c} FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
            // ERRCODE 23514 is PostgreSQL's check_violation. IS DISTINCT FROM treats two NULLs as
            // equal, so NULL staying NULL passes, while NULL becoming a value raises. Among an
            // advisory's statuses, DISMISSED and OBSOLETE are terminal. ACTIVE may become only
            // ACTIVE, DISMISSED or OBSOLETE, and other starting statuses are not checked. For
            // example, ACTIVE to DISMISSED passes, but DISMISSED to ACTIVE raises.
            m.Sql(@"CREATE FUNCTION jallavan.guard_commercial_policy() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Commercial Policy cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.create_operation_id IS DISTINCT FROM NEW.create_operation_id THEN
    RAISE EXCEPTION 'Commercial Policy identity is immutable' USING ERRCODE='23514';
  END IF; RETURN NEW; END $$;
CREATE TRIGGER commercial_policy_guard BEFORE UPDATE OR DELETE ON jallavan.commercial_intelligence_policies FOR EACH ROW EXECUTE FUNCTION jallavan.guard_commercial_policy();

CREATE FUNCTION jallavan.guard_commercial_advisory() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Commercial Advisory uses lifecycle, not hard delete' USING ERRCODE='23514'; END IF;
  IF OLD.tenant_id IS DISTINCT FROM NEW.tenant_id OR OLD.store_id IS DISTINCT FROM NEW.store_id OR OLD.product_id IS DISTINCT FROM NEW.product_id OR
     OLD.type IS DISTINCT FROM NEW.type OR OLD.severity IS DISTINCT FROM NEW.severity OR OLD.evidence_fingerprint IS DISTINCT FROM NEW.evidence_fingerprint OR
     OLD.policy_version IS DISTINCT FROM NEW.policy_version OR OLD.reference_supplier_id IS DISTINCT FROM NEW.reference_supplier_id OR
     OLD.reference_mapping_id IS DISTINCT FROM NEW.reference_mapping_id OR OLD.suggested_supplier_id IS DISTINCT FROM NEW.suggested_supplier_id OR
     OLD.suggested_mapping_id IS DISTINCT FROM NEW.suggested_mapping_id OR OLD.reference_receiving_line_id IS DISTINCT FROM NEW.reference_receiving_line_id OR
     OLD.suggested_receiving_line_id IS DISTINCT FROM NEW.suggested_receiving_line_id OR OLD.reference_cost IS DISTINCT FROM NEW.reference_cost OR
     OLD.candidate_cost IS DISTINCT FROM NEW.candidate_cost OR OLD.currency IS DISTINCT FROM NEW.currency OR OLD.savings_per_unit IS DISTINCT FROM NEW.savings_per_unit OR
     OLD.savings_percent IS DISTINCT FROM NEW.savings_percent OR OLD.selling_price IS DISTINCT FROM NEW.selling_price OR OLD.gross_profit IS DISTINCT FROM NEW.gross_profit OR
     OLD.gross_margin IS DISTINCT FROM NEW.gross_margin OR OLD.target_margin IS DISTINCT FROM NEW.target_margin OR OLD.cost_source IS DISTINCT FROM NEW.cost_source OR
     OLD.evidence_payload IS DISTINCT FROM NEW.evidence_payload OR OLD.created_at_utc IS DISTINCT FROM NEW.created_at_utc
  THEN RAISE EXCEPTION 'Commercial Advisory identity/evidence is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.status IN ('DISMISSED','OBSOLETE') AND OLD.status IS DISTINCT FROM NEW.status THEN
    RAISE EXCEPTION 'Terminal Commercial Advisory cannot reactivate' USING ERRCODE='23514'; END IF;
  IF OLD.status='ACTIVE' AND NEW.status NOT IN ('ACTIVE','DISMISSED','OBSOLETE') THEN
    RAISE EXCEPTION 'Invalid Commercial Advisory lifecycle' USING ERRCODE='23514'; END IF;
  RETURN NEW; END $$;
CREATE TRIGGER commercial_advisory_guard BEFORE UPDATE OR DELETE ON jallavan.commercial_advisories FOR EACH ROW EXECUTE FUNCTION jallavan.guard_commercial_advisory();");
        }
    }
}
