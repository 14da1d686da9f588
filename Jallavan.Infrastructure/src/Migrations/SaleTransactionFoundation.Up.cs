/*
 * Builds the forward schema step for sale pricing. It calls UpSaleMutations, creates the
 * jallavan.sale_pricing_portions table, and then calls AddSaleTransactionGuards, in that fixed
 * order. Each portion row belongs to one sale line and records its quantity, unit prices, discount
 * totals, discount source, and two text snapshots. Check constraints keep those amounts consistent
 * within each row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

public partial class SaleTransactionFoundation : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Runs before the table is created, because the foreign key below needs
        // jallavan.sale_lines, keyed on tenant_id, sale_id and id, to exist by then.
        UpSaleMutations(migrationBuilder);
        migrationBuilder.CreateTable(
            name: "sale_pricing_portions",
            schema: "jallavan",
            columns: table => new
            {
                id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                tenant_id = table.Column<long>(type: "bigint", nullable: false),
                sale_id = table.Column<long>(type: "bigint", nullable: false),
                sale_line_id = table.Column<long>(type: "bigint", nullable: false),
                quantity = table.Column<decimal>(type: "numeric(14,3)", nullable: false),
                base_unit_price_brutto = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                applied_unit_price_brutto = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                base_merchandise_total = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                line_discount_total = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                promotion_discount_total = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                cart_discount_total = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                merchandise_payable_total = table.Column<decimal>(type: "numeric(14,4)", nullable: false),
                discount_source = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                discount_source_id = table.Column<long>(type: "bigint", nullable: true),
                promotion_snapshot = table.Column<string>(type: "text", nullable: false),
                discount_allocation = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_sale_pricing_portions", x => x.id);
                // The payable total must equal the base total minus all three discounts, for
                // example 100 - 10 - 5 - 2 = 83. The applied unit price must not exceed the base
                // price or fall below zero, and quantity must be positive.
                table.CheckConstraint("ck_sale_portion_totals", "quantity > 0 AND base_unit_price_brutto >= applied_unit_price_brutto AND applied_unit_price_brutto >= 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total");
                // A NULL discount_source still passes, because PostgreSQL does not treat a CHECK
                // that evaluates to NULL as a failure.
                table.CheckConstraint("ck_sale_pricing_portions_discount_source", "discount_source IN ('NONE','LINE','PROMOTION')");
                // Putting tenant_id in the composite key keeps each portion on the same tenant as
                // its sale line. Restrict makes deleting a sale line fail while portions still
                // reference it.
                table.ForeignKey("FK_sale_pricing_portions_sale_lines_tenant_id_sale_id_sale_lin~", x => new { x.tenant_id, x.sale_id, x.sale_line_id }, principalSchema: "jallavan", principalTable: "sale_lines", principalColumns: new[] { "tenant_id", "sale_id", "id" }, onDelete: ReferentialAction.Restrict);
            });
        // Called last, after sale_pricing_portions exists.
        AddSaleTransactionGuards(migrationBuilder);
    }
}
