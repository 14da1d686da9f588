/*
 * Adds PostgreSQL triggers to the capability and feature configuration tables in the jallavan
 * schema. Up does nothing but call AddGuards, and AddGuards is internal static, so other code in
 * the assembly can emit the same SQL. The triggers call preserve_identity, preserve_version and
 * forbid_evidence_mutation, which are not created here. They must already exist in the database
 * when these statements run.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
public partial class CapabilityFoundation : Migration
{
    /// <summary>
    /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
    /// the guard SQL it holds.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => AddGuards(migrationBuilder);
    /// <summary>
    /// Each Sql call queues one operation, and the operations run in the order they are added. Each
    /// trigger name in the loops is unique per table, so every table gets its own preserve_identity
    /// trigger.
    /// </summary>
    internal static void AddGuards(MigrationBuilder migrationBuilder)
    { foreach (var table in new[]{"tenant_capability_entitlements","tenant_capability_entitlement_mutations","tenant_feature_configurations","store_feature_overrides","feature_configuration_mutations"}) migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
      // The two mutation tables are left out of this loop, so only the three state tables get the
      // version trigger.
      foreach (var table in new[]{"tenant_capability_entitlements","tenant_feature_configurations","store_feature_overrides"}) migrationBuilder.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
      // Fires on both UPDATE and DELETE, so this mutation table goes through
      // forbid_evidence_mutation for every change to an existing row.
      migrationBuilder.Sql("CREATE TRIGGER capability_entitlement_mutations_immutable BEFORE UPDATE OR DELETE ON jallavan.tenant_capability_entitlement_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
      migrationBuilder.Sql("CREATE TRIGGER feature_configuration_mutations_immutable BEFORE UPDATE OR DELETE ON jallavan.feature_configuration_mutations FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
      // preserve_identity is reused here as a DELETE trigger. It needs its own name because
      // preserve_identity is already the name of this table's UPDATE trigger.
      migrationBuilder.Sql("CREATE TRIGGER capability_entitlements_no_delete BEFORE DELETE ON jallavan.tenant_capability_entitlements FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
      migrationBuilder.Sql("CREATE TRIGGER tenant_feature_configurations_no_delete BEFORE DELETE ON jallavan.tenant_feature_configurations FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
      migrationBuilder.Sql("CREATE TRIGGER store_feature_overrides_no_delete BEFORE DELETE ON jallavan.store_feature_overrides FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
      // Each function is created before the trigger that calls it. Errors use SQLSTATE 23514,
      // which is check_violation. RETURN NEW lets the update continue unchanged. PostgreSQL fires
      // triggers on the same table in name order, so immutable_* runs before preserve_identity and
      // preserve_version.
      migrationBuilder.Sql("""
        CREATE FUNCTION jallavan.guard_capability_entitlement_identity() RETURNS trigger LANGUAGE plpgsql AS $$
        BEGIN
          IF NEW.capability_key<>OLD.capability_key OR NEW.source<>OLD.source OR NEW.grant_operation_id<>OLD.grant_operation_id THEN
            RAISE EXCEPTION 'Capability entitlement identity/source is immutable' USING ERRCODE='23514';
          END IF;
          RETURN NEW;
        END $$;
        CREATE FUNCTION jallavan.guard_tenant_feature_identity() RETURNS trigger LANGUAGE plpgsql AS $$
        BEGIN
          IF NEW.capability_key<>OLD.capability_key OR NEW.create_operation_id<>OLD.create_operation_id THEN
            RAISE EXCEPTION 'Tenant feature configuration identity is immutable' USING ERRCODE='23514';
          END IF;
          RETURN NEW;
        END $$;
        CREATE FUNCTION jallavan.guard_store_feature_identity() RETURNS trigger LANGUAGE plpgsql AS $$
        BEGIN
          IF NEW.store_id<>OLD.store_id OR NEW.capability_key<>OLD.capability_key OR NEW.create_operation_id<>OLD.create_operation_id THEN
            RAISE EXCEPTION 'Store feature override identity is immutable' USING ERRCODE='23514';
          END IF;
          RETURN NEW;
        END $$;
        CREATE TRIGGER immutable_capability_entitlement_identity BEFORE UPDATE ON jallavan.tenant_capability_entitlements FOR EACH ROW EXECUTE FUNCTION jallavan.guard_capability_entitlement_identity();
        CREATE TRIGGER immutable_tenant_feature_identity BEFORE UPDATE ON jallavan.tenant_feature_configurations FOR EACH ROW EXECUTE FUNCTION jallavan.guard_tenant_feature_identity();
        CREATE TRIGGER immutable_store_feature_identity BEFORE UPDATE ON jallavan.store_feature_overrides FOR EACH ROW EXECUTE FUNCTION jallavan.guard_store_feature_identity();
        """);
    }
}
