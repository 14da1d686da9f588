/*
 * Adds keys to stock_transfer_dispatches: a primary key, a tenant-scoped alternate key and a
 * tenant-scoped link to stock_transfers. It then runs three further migration steps in a fixed
 * order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260911142034_StockTransferFoundation")]
    public partial class StockTransferFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddPrimaryKey(
                name: "PK_stock_transfer_dispatches",
                table: "stock_transfer_dispatches",
                column: "id");

            // The (tenant_id, id) pair becomes a unique key, so it can be the target of composite
            // foreign keys that include the tenant.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_stock_transfer_dispatches_tenant_id_id",
                table: "stock_transfer_dispatches",
                columns: new[] { "tenant_id", "id" });

            // Because tenant_id appears on both sides, a dispatch can only point to a transfer of
            // its own tenant. Restrict blocks deleting a transfer that still has dispatches.
            migrationBuilder.AddForeignKey(
                name: "FK_stock_transfer_dispatches_stock_transfers_tenant_id_transfe~",
                table: "stock_transfer_dispatches",
                columns: new[] { "tenant_id", "transfer_id" },
                principalSchema: "jallavan",
                principalTable: "stock_transfers",
                principalColumns: new[] { "tenant_id", "id" },
                onDelete: ReferentialAction.Restrict);
            // These steps run only after the keys above exist.
            UpStockTransferMutations(migrationBuilder);
            UpLotAllocations(migrationBuilder);
            UpGuards(migrationBuilder);
        }
    }
}
