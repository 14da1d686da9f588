/*
 * Adds database guards for product master tables. Exclusion constraints stop overlapping validity
 * periods, and row triggers check identity and version on every update. The SQL runs in order, so
 * the version function exists before the last loop attaches triggers that call it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ProductMasterFoundation : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); Up adds
        /// the guard SQL it holds.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) => AddProductMasterGuards(migrationBuilder);
        /// <summary>
        /// Static, so it needs no migration instance, and it only issues raw SQL through the
        /// builder it is given.
        /// </summary>
        internal static void AddProductMasterGuards(MigrationBuilder migrationBuilder)
        {
            // The '[)' ranges are half-open: a rate valid until 2024-01-01 and another from
            // 2024-01-01 don't overlap. A null valid_until makes the range unbounded. The DRS
            // constraint only applies to ACTIVE rows.
            migrationBuilder.Sql(
                """
ALTER TABLE jallavan.tax_rates
ADD CONSTRAINT ex_tax_rate_validity EXCLUDE USING gist
(tax_class_id WITH =, tstzrange(valid_from, valid_until, '[)') WITH &&);

ALTER TABLE jallavan.drs_configurations
ADD CONSTRAINT ex_drs_validity EXCLUDE USING gist
(market WITH =, currency WITH =, code WITH =, tstzrange(valid_from, valid_until, '[)') WITH &&)
WHERE (status = 'ACTIVE');

CREATE FUNCTION jallavan.preserve_version() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF NEW.version <> OLD.version + 1 THEN
        RAISE EXCEPTION 'Version must advance exactly once' USING ERRCODE = '23514';
    END IF;
    RETURN NEW;
END;
$$;
""");

            // Each listed table gets a trigger with the same name, calling
            // jallavan.preserve_identity before every row update.
            foreach (var table in new[] { "drs_configurations", "global_data_sources", "global_products",
                "payment_rounding_rules", "product_images", "tax_classes", "tenant_categories", "global_barcodes",
                "global_canonical_attributes", "global_product_observations", "tax_rates",
                "category_channel_mappings", "product_category_assignments" })
                migrationBuilder.Sql(
                    $"""
CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity();
"""
);

            // On these four tables, an update must set version to exactly OLD.version + 1 (for
            // example, 4 to 5). Otherwise it fails with SQLSTATE 23514.
            foreach (var table in new[] { "tenant_products", "global_products", "global_canonical_attributes", "tenant_categories" })
                migrationBuilder.Sql(
                    $"""
CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();
"""
);
        }
    }
}
