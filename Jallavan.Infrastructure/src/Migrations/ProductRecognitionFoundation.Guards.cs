/*
 * Adds PostgreSQL guard triggers to the recognition tables, with Up passing its builder straight
 * to AddRecognitionGuards. The guards reject any change to evidence rows and add preserve_identity
 * and preserve_version triggers to chosen tables, all in one batch of SQL steps.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ProductRecognitionFoundation : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
        /// the guard SQL it holds.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) => AddRecognitionGuards(migrationBuilder);
        internal static void AddRecognitionGuards(MigrationBuilder migrationBuilder)
        {
            // The function must be created before the triggers that call it. Error code 23514 is
            // the SQLSTATE for check_violation, so any UPDATE or DELETE on either table fails.
            // Reusing the trigger name is allowed because PostgreSQL scopes trigger names per
            // table.
            migrationBuilder.Sql(@"CREATE FUNCTION jallavan.forbid_evidence_mutation() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    RAISE EXCEPTION 'Audit/evidence rows are immutable' USING ERRCODE = '23514';
END;
$$;
CREATE TRIGGER forbid_mutation BEFORE UPDATE OR DELETE ON jallavan.product_decision_audits
    FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();
CREATE TRIGGER forbid_mutation BEFORE UPDATE OR DELETE ON jallavan.global_barcode_relationship_observations
    FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
            // The table names come from this fixed list and are placed into the SQL unquoted.
            foreach (var table in new[] { "possible_duplicate_reviews","product_merge_relations","product_decision_audits","global_barcode_relationships","global_barcode_relationship_observations" })
            {
                // Runs before every row update; the preserve_identity function must already exist
                // in the jallavan schema.
                migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();");
            }
            foreach (var table in new[] { "possible_duplicate_reviews","global_barcode_relationships" })
            {
                // Reviews and relationships now have two BEFORE UPDATE triggers, which PostgreSQL
                // fires in name order: preserve_identity, then preserve_version. The
                // preserve_version function must already exist as well.
                migrationBuilder.Sql($"CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
            }
        }
    }
}
