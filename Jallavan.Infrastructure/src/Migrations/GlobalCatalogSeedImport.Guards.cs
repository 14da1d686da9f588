/*
 * Adds database guards for the global catalog import: row checks on import batches and seed
 * records, plus update and delete triggers. Up does nothing else, so running AddCatalogSeedGuards
 * twice would fail on the duplicate constraint and trigger names.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;
#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260907093655_GlobalCatalogSeedImport")]
    public partial class GlobalCatalogSeedImport : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
        /// the guard SQL it holds.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) => AddCatalogSeedGuards(migrationBuilder);
        /// <summary>
        /// Triggers here call jallavan functions that must already exist when this runs.
        /// </summary>
        internal static void AddCatalogSeedGuards(MigrationBuilder migrationBuilder)
        {
            // Keys and hashes must be exactly 64 uppercase hex characters, so lowercase hex is
            // rejected. A COMPLETED batch must balance its row counts: 10 source rows with 7 valid
            // and 3 rejected passes, but 7 and 2 fails.
            migrationBuilder.Sql(@"ALTER TABLE jallavan.global_catalog_import_batches ADD CONSTRAINT ck_catalog_import_batch
  CHECK (batch_key ~ '^[0-9A-F]{64}$' AND source_sha256 ~ '^[0-9A-F]{64}$'
    AND source_rows >= 0 AND valid_rows >= 0 AND rejected_rows >= 0
    AND products_created >= 0 AND products_reused >= 0 AND observations_created >= 0 AND conflict_groups >= 0
    AND (status = 'RUNNING' AND completed_at IS NULL AND failure IS NULL
      OR status = 'COMPLETED' AND completed_at IS NOT NULL AND failure IS NULL AND source_rows = valid_rows + rejected_rows
      OR status = 'FAILED' AND completed_at IS NOT NULL AND failure IS NOT NULL));
ALTER TABLE jallavan.global_catalog_seed_records ADD CONSTRAINT ck_catalog_seed_record
  CHECK (normalized_record_hash ~ '^[0-9A-F]{64}$' AND source_row_count > 0);
CREATE TRIGGER forbid_mutation BEFORE UPDATE OR DELETE ON jallavan.global_catalog_seed_records
  FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
            // The trigger name can repeat because PostgreSQL scopes trigger names to their table.
            // On seed records, PostgreSQL fires same-event triggers in name order, so
            // forbid_mutation runs first.
            foreach (var t in new[] { "global_catalog_import_batches", "global_catalog_seed_records" })
                migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{t} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
            // Only the batch table gets this version trigger.
            migrationBuilder.Sql("CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.global_catalog_import_batches FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
        }
    }
}
