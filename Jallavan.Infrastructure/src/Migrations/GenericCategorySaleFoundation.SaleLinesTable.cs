/*
 * Creates the jallavan.generic_sale_lines table as one part of a partial migration class, holding
 * per-line quantities, prices and money totals as numeric(18,6) values, which allow 12 digits
 * before the decimal point and 6 after; database constraints keep the totals consistent and tie
 * each line to a sale of the same tenant.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class GenericCategorySaleFoundation : Migration
    {
        private void UpGenericSaleLines(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "generic_sale_lines",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    sale_id = table.Column<Guid>(type: "uuid", nullable: false),
                    quantity = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    base_unit_price_brutto = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    tax_rate_snapshot = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    base_merchandise_total = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    cart_discount_total = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    merchandise_payable_total = table.Column<decimal>(type: "numeric(18,6)", nullable: false),
                    final_line_contribution = table.Column<decimal>(type: "numeric(18,6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_generic_sale_lines", x => x.id);
                    // The composite (tenant_id, sale_id, id) key gives other tables a target for a
                    // foreign key that carries tenant and sale along with the line.
                    table.UniqueConstraint("AK_generic_sale_lines_tenant_id_sale_id_id", x => new { x.tenant_id, x.sale_id, x.id });
                    // The line amounts must reconcile exactly: base 100.00 minus discount 10.00
                    // must store payable 90.00, and final contribution must also be 90.00; a tax
                    // rate of 0.2 passes, 20 fails.
                    table.CheckConstraint("ck_generic_sale_values", "quantity > 0 AND base_unit_price_brutto > 0 AND tax_rate_snapshot >= 0 AND tax_rate_snapshot <= 1 AND base_merchandise_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total = final_line_contribution");
                    // Linking on (tenant_id, sale_id) to sales (tenant_id, id) means a line can
                    // only reference a sale under its own tenant; Restrict blocks deleting a sale
                    // that still has lines.
                    table.ForeignKey(
                        name: "FK_generic_sale_lines_sales_tenant_id_sale_id",
                        columns: x => new { x.tenant_id, x.sale_id },
                        principalSchema: "jallavan",
                        principalTable: "sales",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
