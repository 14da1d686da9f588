/*
 * Builds the forward step of a schema migration that creates the goods_receiving_lines table in
 * the jallavan schema. Each row holds its tenant, parent receiving and sequence, the supplier's
 * raw code and description, quantities, weights, costs and tax data. It can also link to a tenant
 * product, a supplier mapping, a historical product and batch details. Check constraints limit
 * classification and provenance to fixed codes and require merchandise lines to carry a product
 * and a mapping, while composite foreign keys keep each link inside one tenant. AddReceivingGuards
 * runs last.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GoodsReceivingFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Fixed numeric scales set stored precision: quantities keep three decimals, weights
            // six and money amounts four, so a quantity of 1.23456 is stored as 1.235. Coded
            // values such as classification and provenance are plain strings of up to 40
            // characters.
            migrationBuilder.CreateTable(
                name: "goods_receiving_lines",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    receiving_id = table.Column<Guid>(type: "uuid", nullable: false),
                    sequence = table.Column<int>(type: "integer", nullable: false),
                    classification = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    provenance = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    provenance_reference = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    quantity_mode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    raw_code = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    raw_description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                    quantity = table.Column<decimal>(type: "numeric(18,3)", nullable: true),
                    unit_measure_code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    estimated_weight = table.Column<decimal>(type: "numeric(18,6)", nullable: true),
                    weight_unit_measure_code = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    unit_cost_amount = table.Column<decimal>(type: "numeric(18,4)", nullable: true),
                    extended_amount = table.Column<decimal>(type: "numeric(18,4)", nullable: true),
                    tax_category = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    exempt_coverage_amount = table.Column<decimal>(type: "numeric(18,4)", nullable: true),
                    product_id = table.Column<Guid>(type: "uuid", nullable: true),
                    mapping_id = table.Column<Guid>(type: "uuid", nullable: true),
                    accepted_sellable_quantity = table.Column<decimal>(type: "numeric(18,3)", nullable: true),
                    allocation_decision_id = table.Column<Guid>(type: "uuid", nullable: true),
                    batch_id = table.Column<Guid>(type: "uuid", nullable: true),
                    expiration_date = table.Column<DateOnly>(type: "date", nullable: true),
                    manufacture_date = table.Column<DateOnly>(type: "date", nullable: true),
                    lot_code = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    line_note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    historical_product_id = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_goods_receiving_lines", x => x.id);
                    // The id alone is already unique. This alternate key on tenant, receiving and
                    // id gives composite foreign keys a target that also fixes the tenant and
                    // receiving of a line.
                    table.UniqueConstraint("AK_goods_receiving_lines_tenant_id_receiving_id_id", x => new { x.tenant_id, x.receiving_id, x.id });
                    // AND binds tighter than OR, so a non-merchandise line passes outright. A
                    // MERCHANDISE line needs both product_id and mapping_id set and an accepted
                    // sellable quantity that is not negative, so a MERCHANDISE row with a null
                    // product_id or an accepted quantity of -1 is rejected.
                    table.CheckConstraint("ck_goods_receiving_line_merchandise", "classification<>'MERCHANDISE' OR product_id IS NOT NULL AND mapping_id IS NOT NULL AND accepted_sellable_quantity >= 0");
                    // The comparison is exact and case-sensitive, so a lower-case 'merchandise'
                    // fails this check.
                    table.CheckConstraint("ck_goods_receiving_lines_classification", "classification IN ('MERCHANDISE','DRS_DEPOSIT','DISCOUNT','FREIGHT_SERVICE','OTHER_CHARGE','INFORMATIONAL')");
                    // Only these four codes pass. An empty string or any other value is rejected.
                    table.CheckConstraint("ck_goods_receiving_lines_provenance", "provenance IN ('MANUAL','RECOGNITION','DOCUMENT','MAPPING')");
                    // Pairing tenant_id with mapping_id against the mapping's (tenant_id, id) key
                    // means a line can only reference a mapping of its own tenant. Under
                    // PostgreSQL's default match rule the key is not checked while mapping_id is
                    // null. Restrict blocks deleting a referenced mapping, and Cascade carries key
                    // changes into the line.
                    table.ForeignKey(
                        name: "FK_goods_receiving_lines_supplier_product_mappings_tenant_id_m~",
                        columns: x => new { x.tenant_id, x.mapping_id },
                        principalTable: "supplier_product_mappings",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.Cascade);
                    // Uses the same tenant-scoped pattern for historical_product_id. The name is
                    // cut with a tilde to fit PostgreSQL's 63-character identifier limit.
                    table.ForeignKey(
                        name: "FK_goods_receiving_lines_tenant_products_tenant_id_historical_~",
                        columns: x => new { x.tenant_id, x.historical_product_id },
                        principalTable: "tenant_products",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.Cascade);
                    // product_id points into the same tenant_products table through a separate
                    // key, so one line can reference two different products.
                    table.ForeignKey(
                        name: "FK_goods_receiving_lines_tenant_products_tenant_id_product_id",
                        columns: x => new { x.tenant_id, x.product_id },
                        principalTable: "tenant_products",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.Cascade);
                });
            // Called after CreateTable, so its operations are queued behind the new table's
            // creation.
            AddReceivingGuards(migrationBuilder);
        }
    }
}
