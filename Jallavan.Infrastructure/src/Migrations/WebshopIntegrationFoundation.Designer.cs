using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class WebshopIntegrationFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            DownCommerceCredentialsAndDeliveries(migrationBuilder);
            migrationBuilder.DropTable(
                name: "commerce_bootstrap_runs",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "commerce_credential_references",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "commerce_product_mappings",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_conflicts",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_deliveries",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_inventory_reservations",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_order_mutations",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_publications",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_order_lines",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "web_orders",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "commerce_channels",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_inventory_shortages_source_type",
                schema: "jallavan",
                table: "inventory_shortages");

            migrationBuilder.DropCheckConstraint(
                name: "ck_inventory_movements_source_type",
                schema: "jallavan",
                table: "inventory_movements");

            migrationBuilder.DropCheckConstraint(
                name: "ck_inventory_movements_type",
                schema: "jallavan",
                table: "inventory_movements");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_shortages_source_type",
                schema: "jallavan",
                table: "inventory_shortages",
                sql: "source_type IN ('OPENING','REBASELINE','SALE_LINE','RETURN_DISPOSITION','EXCHANGE_NEW_LINE','STOCKTAKE_LINE','MANUAL_ADJUSTMENT','RECEIVING_LINE','TRANSFER_DISPATCH_LINE','TRANSFER_RECEIPT_LINE')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_movements_source_type",
                schema: "jallavan",
                table: "inventory_movements",
                sql: "source_type IN ('OPENING','REBASELINE','SALE_LINE','RETURN_DISPOSITION','EXCHANGE_NEW_LINE','STOCKTAKE_LINE','MANUAL_ADJUSTMENT','RECEIVING_LINE','TRANSFER_DISPATCH_LINE','TRANSFER_RECEIPT_LINE')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_movements_type",
                schema: "jallavan",
                table: "inventory_movements",
                sql: "type IN ('OPENING_BALANCE','REBASELINE','SALE_OUT','RETURN_IN','EXCHANGE_RETURN_IN','EXCHANGE_SALE_OUT','ADJUSTMENT_IN','ADJUSTMENT_OUT','RECEIVING_IN','TRANSFER_OUT','TRANSFER_IN')");
        }
    }
}
