/*
 * Extends the stock transfer schema with lot tracking. Transfer lines gain an optional source lot
 * reference, and a new table records which lot a transfer line draws on for each dispatch or
 * receipt event. UpLotAllocations adds the column, builds the allocation table with tenant-scoped
 * composite foreign keys, then creates the indexes. DownLotAllocations removes these again,
 * dropping the dependent table first. Both methods are private, so they run only through other
 * members of the partial StockTransferFoundation migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class StockTransferFoundation : Migration
    {
        /// <inheritdoc />
        private void UpLotAllocations(MigrationBuilder migrationBuilder)
        {
            // The column is nullable so existing transfer lines stay valid: they receive null,
            // meaning no lot is recorded.
            migrationBuilder.AddColumn<Guid>(
                name: "source_lot_id",
                table: "stock_transfer_lines",
                type: "uuid",
                nullable: true);

            // Each row ties one transfer line to a source lot for one event. It keeps its own
            // copies of descriptive fields such as SKU code, batch number and expiration date,
            // plus the quantity and registration time.
            migrationBuilder.CreateTable(
                name: "stock_transfer_lot_allocations",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    transfer_id = table.Column<Guid>(type: "uuid", nullable: false),
                    transfer_line_id = table.Column<Guid>(type: "uuid", nullable: false),
                    source_lot_id = table.Column<Guid>(type: "uuid", nullable: false),
                    event_type = table.Column<string>(type: "text", nullable: false),
                    event_idempotency_key = table.Column<string>(type: "text", nullable: false),
                    received_symbol = table.Column<string>(type: "text", nullable: false),
                    sku_code = table.Column<string>(type: "text", nullable: true),
                    batch_no = table.Column<string>(type: "text", nullable: true),
                    expiration_date = table.Column<DateOnly>(type: "date", nullable: true),
                    display_unit_sku = table.Column<string>(type: "text", nullable: false),
                    quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    registered_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfer_lot_allocations", x => x.id);
                    // Only these two exact values pass, so any other event_type, including
                    // lower-case 'dispatch', is rejected by the database.
                    table.CheckConstraint("ck_stock_transfer_lot_allocations_event_type", "event_type IN ('DISPATCH','RECEIPT')");
                    // Zero or negative quantities are rejected, so a row cannot record an empty or
                    // negative movement.
                    table.CheckConstraint("ck_stock_transfer_lot_quantity", "quantity > 0");
                    // The tenant id is part of the key, so an allocation can point only at a lot
                    // of the same tenant. Restrict blocks deleting a lot that still has
                    // allocations.
                    table.ForeignKey(
                        name: "FK_stock_transfer_lot_allocations_inventory_lots_tenant_id_sou~",
                        columns: x => new { x.tenant_id, x.source_lot_id },
                        principalTable: "inventory_lots",
                        principalColumns: new[] { "tenant_id", "id" },
                        principalSchema: "jallavan",
                        onDelete: ReferentialAction.Restrict);
                    // The transfer line is scoped to the tenant in the same way, and the line must
                    // also belong to the given transfer_id.
                    table.ForeignKey(
                        name: "FK_stock_transfer_lot_allocations_stock_transfer_lines_tenant_~",
                        columns: x => new { x.tenant_id, x.transfer_id, x.transfer_line_id },
                        principalTable: "stock_transfer_lines",
                        principalColumns: new[] { "tenant_id", "transfer_id", "id" },
                        principalSchema: "jallavan",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "idx_stock_transfer_lines_tenant_source_lot",
                table: "stock_transfer_lines",
                columns: new[] { "tenant_id", "source_lot_id" });

            // Makes (tenant_id, transfer_id, id) unique on lines, which is the column set the
            // allocation foreign key references.
            migrationBuilder.CreateIndex(
                name: "ux_stock_transfer_lines_tenant_id_transfer_id_id",
                table: "stock_transfer_lines",
                columns: new[] { "tenant_id", "transfer_id", "id" },
                unique: true);

            // Supports finding every allocation drawn from a given lot within a tenant.
            migrationBuilder.CreateIndex(
                name: "idx_stock_transfer_lot_allocations_tenant_lot",
                table: "stock_transfer_lot_allocations",
                columns: new[] { "tenant_id", "source_lot_id" });

            // Supports finding all allocations of a transfer line, in the same column order as the
            // foreign key to lines.
            migrationBuilder.CreateIndex(
                name: "idx_stock_transfer_lot_allocations_tenant_transfer_line",
                table: "stock_transfer_lot_allocations",
                columns: new[] { "tenant_id", "transfer_id", "transfer_line_id" });

            // Allows at most one row per line and event type in a tenant. For example, a line may
            // have one DISPATCH and one RECEIPT row, and a second DISPATCH for that line fails.
            migrationBuilder.CreateIndex(
                name: "ux_stock_transfer_lot_allocations_tenant_transfer_line_event_t",
                table: "stock_transfer_lot_allocations",
                columns: new[] { "tenant_id", "transfer_line_id", "event_type" },
                unique: true);
        }

        /// <inheritdoc />
        private void DownLotAllocations(MigrationBuilder migrationBuilder)
        {
            // Dropping the table first also removes its foreign keys, which reference the lines'
            // (tenant_id, transfer_id, id) columns whose unique index is dropped below.
            migrationBuilder.DropTable(
                name: "stock_transfer_lot_allocations");

            migrationBuilder.DropIndex(
                name: "idx_stock_transfer_lines_tenant_source_lot",
                table: "stock_transfer_lines");

            migrationBuilder.DropIndex(
                name: "ux_stock_transfer_lines_tenant_id_transfer_id_id",
                table: "stock_transfer_lines");

            // Removes any source lot recorded on transfer lines, so those values are lost.
            migrationBuilder.DropColumn(
                name: "source_lot_id",
                table: "stock_transfer_lines");
        }
    }
}
