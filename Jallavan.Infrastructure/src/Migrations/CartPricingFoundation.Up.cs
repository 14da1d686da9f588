/*
 * Creates the cart_lines table in the jallavan schema for this migration's Up step, then hands the
 * same builder to AddCartPricingGuards. Each row holds a quantity, a base and applied gross unit
 * price, and a drs snapshot with evidence fields, all tied to a tenant. Keys and check constraints
 * enforce per-tenant ownership and consistent price and drs values at the database level.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
public partial class CartPricingFoundation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Quantity is numeric(18,3), so fractional amounts such as 1.5 are storable.
        // drs_resolution_evidence_snapshot is NOT NULL but defaults to an empty JSON object, so
        // inserts that omit it still succeed.
        migrationBuilder.CreateTable(
            name: "cart_lines",
            schema: "jallavan",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                cart_id = table.Column<Guid>(type: "uuid", nullable: false),
                product_id = table.Column<Guid>(type: "uuid", nullable: false),
                quantity = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                pricing_source = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                base_unit_price_brutto = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                applied_unit_price_brutto = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                drs_applicable = table.Column<bool>(type: "boolean", nullable: false),
                drs_configuration_id_snapshot = table.Column<Guid>(type: "uuid", nullable: true),
                drs_identifier_code_snapshot = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                drs_name_dk_snapshot = table.Column<string>(type: "character varying(180)", maxLength: 180, nullable: true),
                drs_name_de_snapshot = table.Column<string>(type: "character varying(180)", maxLength: 180, nullable: true),
                drs_fee_snapshot = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                drs_quantity_per_merchandise_unit = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                drs_evidence_chip_id_snapshot = table.Column<Guid>(type: "uuid", nullable: true),
                drs_evidence_tag_epc_snapshot = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                drs_evidence_chg_snapshot = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                drs_evidence_pgp_snapshot = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                drs_evidence_trp_snapshot = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                drs_resolution_evidence_snapshot = table.Column<JsonDocument>(type: "jsonb", nullable: false, defaultValueSql: "'{}'::jsonb"),
                status = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey(
                    name: "PK_cart_lines",
                    x => x.id);
                // The id column alone is already unique. This composite key makes (tenant_id,
                // cart_id, id) a valid target for composite foreign keys, which can then bind a
                // line to its tenant and cart together.
                table.UniqueConstraint(
                    name: "AK_cart_lines_tenant_id_cart_id_id",
                    x => new { x.tenant_id, x.cart_id, x.id });
                // When drs_applicable is false, the configuration id must be null and both fee and
                // quantity per unit must be 0. When it is true, only a non-null configuration id
                // is required, so a fee of 0 still passes.
                table.CheckConstraint(
                    name: "ck_cart_line_drs",
                    sql: "(drs_applicable AND drs_configuration_id_snapshot IS NOT NULL) OR (NOT drs_applicable AND drs_configuration_id_snapshot IS NULL AND drs_fee_snapshot = 0 AND drs_quantity_per_merchandise_unit = 0)");
                // Quantity 0 is rejected. The applied price may only equal or discount the base
                // price: with a base of 20.00, an applied price of 15.00 passes and 25.00 fails.
                table.CheckConstraint(
                    name: "ck_cart_line_values",
                    sql: "quantity > 0 AND base_unit_price_brutto >= 0 AND applied_unit_price_brutto >= 0 AND applied_unit_price_brutto <= base_unit_price_brutto AND drs_fee_snapshot >= 0 AND drs_quantity_per_merchandise_unit >= 0");
                // Any other status text, including 'active' in lower case, fails the insert,
                // because PostgreSQL compares these strings exactly.
                table.CheckConstraint(
                    name: "ck_cart_lines_status",
                    sql: "status IN ('ACTIVE','INACTIVE')");
                // Including tenant_id in the key means a line can only point at a cart of the same
                // tenant. Deleting a cart also deletes its lines.
                table.ForeignKey(
                    name: "FK_cart_lines_carts_tenant_id_cart_id",
                    columns: x => new { x.tenant_id, x.cart_id },
                    principalSchema: "jallavan",
                    principalTable: "carts",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Cascade);
                // Restrict blocks deleting a tenant product while any cart line still references
                // it.
                table.ForeignKey(
                    name: "FK_cart_lines_tenant_products_tenant_id_product_id",
                    columns: x => new { x.tenant_id, x.product_id },
                    principalSchema: "jallavan",
                    principalTable: "tenant_products",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Restrict);
            });
        // This runs only after cart_lines has been created within the same Up step.
        AddCartPricingGuards(migrationBuilder);
    }
}
