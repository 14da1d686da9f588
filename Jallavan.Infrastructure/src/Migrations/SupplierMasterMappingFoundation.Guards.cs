/*
 * Installs PostgreSQL row triggers that guard the supplier tables in the jallavan schema; the
 * tables themselves are not created here. Up forwards to AddSupplierGuards. That method first
 * attaches shared identity, version and audit triggers table by table, then runs one batch that
 * defines four supplier-specific guard functions and attaches them. Every guard fires BEFORE the
 * row change, so a raised error cancels the UPDATE or DELETE and leaves the row unchanged.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Infrastructure;
namespace Jallavan.Infrastructure.Migrations;
public partial class SupplierMasterMappingFoundation:Migration{
    /// <summary>
    /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
    /// the guard SQL it holds.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => AddSupplierGuards(migrationBuilder);
/// <summary>
/// Each statement is queued with MigrationBuilder.Sql and runs in the order added. Every named
/// table must already exist, or CREATE TRIGGER fails.
/// </summary>
internal static void AddSupplierGuards(MigrationBuilder m){
// Reusing one trigger name is allowed because PostgreSQL scopes trigger names per table.
// jallavan.preserve_identity is only referenced here, so it must already exist when this runs.
foreach(var c in new[]{"suppliers","supplier_contacts","supplier_mutations","supplier_product_mappings","supplier_mapping_mutations","supplier_mapping_reviews"})m.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{c} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
// Unlike the identity trigger, the version trigger leaves out the two mutation tables.
foreach(var d in new[]{"suppliers","supplier_contacts","supplier_product_mappings","supplier_mapping_reviews"})m.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{d} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
// Unlike the two triggers above, this one also fires on DELETE, so its function handles both
// operations on the mutation tables.
foreach(var e in new[]{"supplier_mutations","supplier_mapping_mutations"})m.Sql($"CREATE TRIGGER immutable_supplier_audit BEFORE UPDATE OR DELETE ON jallavan.{e} FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
// Each function is created before the trigger that calls it. SQLSTATE 23514 is PostgreSQL's
// check_violation code. Status is not among the compared columns, so a mapping can be set to
// RETIRED once; after that, every update fails. Likewise, an OPEN review may change state once
// while its evidence stays fixed.
m.Sql(@"CREATE FUNCTION jallavan.guard_supplier_delete() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN RAISE EXCEPTION 'Supplier Master uses lifecycle, not hard delete' USING ERRCODE='23514'; END $$;
CREATE TRIGGER supplier_delete_guard BEFORE DELETE ON jallavan.suppliers FOR EACH ROW EXECUTE FUNCTION jallavan.guard_supplier_delete();

CREATE FUNCTION jallavan.guard_supplier_contact_delete() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN RAISE EXCEPTION 'Supplier Contact uses lifecycle, not hard delete' USING ERRCODE='23514'; END $$;
CREATE TRIGGER supplier_contact_delete_guard BEFORE DELETE ON jallavan.supplier_contacts FOR EACH ROW EXECUTE FUNCTION jallavan.guard_supplier_contact_delete();

CREATE FUNCTION jallavan.guard_supplier_mapping_history() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Supplier Mapping cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.status='RETIRED' THEN RAISE EXCEPTION 'Retired Supplier Mapping is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.product_id IS DISTINCT FROM NEW.product_id OR OLD.supplier_id IS DISTINCT FROM NEW.supplier_id OR OLD.supplier_item_code IS DISTINCT FROM NEW.supplier_item_code OR OLD.canonical_item_code IS DISTINCT FROM NEW.canonical_item_code OR OLD.valid_from IS DISTINCT FROM NEW.valid_from THEN
    RAISE EXCEPTION 'Supplier Mapping identity/history cannot be rewritten' USING ERRCODE='23514';
  END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER supplier_mapping_history_guard BEFORE UPDATE OR DELETE ON jallavan.supplier_product_mappings FOR EACH ROW EXECUTE FUNCTION jallavan.guard_supplier_mapping_history();

CREATE FUNCTION jallavan.guard_supplier_review() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP='DELETE' THEN RAISE EXCEPTION 'Supplier Review cannot be deleted' USING ERRCODE='23514'; END IF;
  IF OLD.state<>'OPEN' THEN RAISE EXCEPTION 'Decided Supplier Review is immutable' USING ERRCODE='23514'; END IF;
  IF OLD.evidence IS DISTINCT FROM NEW.evidence OR OLD.candidate_product_ids IS DISTINCT FROM NEW.candidate_product_ids OR OLD.conflicts IS DISTINCT FROM NEW.conflicts OR OLD.evidence_fingerprint IS DISTINCT FROM NEW.evidence_fingerprint THEN
    RAISE EXCEPTION 'Supplier Review evidence is immutable' USING ERRCODE='23514';
  END IF;
  RETURN NEW;
END $$;
CREATE TRIGGER supplier_review_guard BEFORE UPDATE OR DELETE ON jallavan.supplier_mapping_reviews FOR EACH ROW EXECUTE FUNCTION jallavan.guard_supplier_review();");
}}
