/*
 * Adds PostgreSQL guard SQL to the database and does not create tables. A device row must carry
 * valid key metadata once it leaves PENDING. Active manual feature grants for one tenant must not
 * overlap in time. Listed tables cannot change id or tenant_id, and updated_at is set on each
 * update.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Infrastructure.Migrations;
#nullable disable
namespace Jallavan.Infrastructure.Migrations;
/// <inheritdoc />
public partial class IdentityFoundation : Migration
{
    /// <summary>
    /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
    /// the guard SQL it holds.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => AddDatabaseGuards(migrationBuilder);
    internal static void AddDatabaseGuards(MigrationBuilder migrationBuilder)
    {
        // '[)' makes ranges half-open, so a grant ending at T and another starting at T can
        // coexist. Reading tenant_id through to_jsonb yields null on both sides for tables without
        // that column, so they pass. 23514 is PostgreSQL's check_violation code.
        migrationBuilder.Sql(
            """
            ALTER TABLE jallavan.devices ADD CONSTRAINT ck_device_public_metadata
            CHECK (status = 'PENDING' OR (key_algorithm IS NOT NULL AND key_algorithm = 'ECDSA_P256_SHA256'
                AND key_fingerprint IS NOT NULL AND key_fingerprint ~ '^[0-9a-f]{64}$'
                AND public_key_spki IS NOT NULL AND length(public_key_spki) > 0));

            ALTER TABLE jallavan.tenant_features
            ADD CONSTRAINT ex_manual_validity EXCLUDE USING gist
            (tenant_id WITH =, feature_id WITH =, tstzrange(valid_from, valid_until, '[)') WITH &&)
            WHERE (source = 'MANUAL' AND status = 'ACTIVE');

            CREATE FUNCTION jallavan.preserve_identity() RETURNS trigger LANGUAGE plpgsql AS $$
            BEGIN
                IF NEW.id IS DISTINCT FROM OLD.id OR
                   (to_jsonb(NEW)->'tenant_id') IS DISTINCT FROM (to_jsonb(OLD)->'tenant_id') THEN
                    RAISE EXCEPTION 'Immutable identity or tenant scope' USING ERRCODE = '23514';
                END IF;
                NEW.updated_at = CURRENT_TIMESTAMP;
                RETURN NEW;
            END;
            $$;
            """);
        // This runs after the function is created, because each trigger references it.
        foreach (var table in new[] { "tenants","stores","terminals","devices","tenant_products","product_barcodes","legacy_identifiers","features","plans","tenant_features" })
            migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
    }
}
