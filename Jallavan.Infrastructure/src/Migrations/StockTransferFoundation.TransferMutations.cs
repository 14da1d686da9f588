/*
 * Adds database rules and a stock-transfer history table as part of the StockTransferFoundation
 * migration. The Up step first puts check constraints on columns of the categories, customers and
 * user_role_assignments tables. It then creates stock_transfer_mutations, where each row records
 * one action taken on a stock transfer. The Down step drops that table and then removes the same
 * five constraints, returning the schema to its earlier state.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class StockTransferFoundation : Migration
    {
        /// <inheritdoc />
        private void UpStockTransferMutations(MigrationBuilder migrationBuilder)
        {
            // A CHECK passes when its expression is unknown, so NULL values in this column are
            // still accepted. Only columns declared NOT NULL are limited to false and true.
            migrationBuilder.AddCheckConstraint(
                name: "ck_categories_mirror_is_pos",
                table: "categories",
                sql: "mirror_is_pos IN (false,true)");

            // Existing rows are checked when the constraint is added, so any category whose scope
            // is not exactly 'HQ' or 'BRANCH' makes this step fail.
            migrationBuilder.AddCheckConstraint(
                name: "ck_categories_scope",
                table: "categories",
                sql: "scope IN ('HQ','BRANCH')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_categories_source_is_pos",
                table: "categories",
                sql: "source_is_pos IN (false,true)");

            // Customer groups are limited to three fixed codes. Storing a new group value needs a
            // migration that replaces this constraint.
            migrationBuilder.AddCheckConstraint(
                name: "ck_customers_customer_group",
                table: "customers",
                sql: "customer_group IN ('RESELLER','REGULAR','AGENT')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_user_role_assignments_scope",
                table: "user_role_assignments",
                sql: "scope_type IN ('COMPANY','BRANCH')");

            // The snapshot columns keep the actor's and assignee's names as text in each row,
            // separate from the actor_user_id key. from_status may be NULL, but to_status is
            // always required. changed_lines_json is unbounded text.
            migrationBuilder.CreateTable(
                name: "stock_transfer_mutations",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    transfer_id = table.Column<Guid>(type: "uuid", nullable: false),
                    action = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    from_status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    to_status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    occurred_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    actor_user_id = table.Column<Guid>(type: "uuid", nullable: false),
                    actor_username_snapshot = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    actor_person_name_snapshot = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    assigned_to_username_snapshot = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    assigned_to_person_name_snapshot = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    changed_lines_json = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfer_mutations", x => x.id);
                    // Only these seven action codes can be stored. Writing any other action value
                    // is rejected by the database until this constraint is replaced.
                    table.CheckConstraint("ck_stock_transfer_mutations_action", "action IN ('CREATED','LINE_ADDED','LINE_CHANGED','SUBMITTED','DISPATCHED','RECEIVED','CANCELLED')");
                    // The key is composite, (tenant_id, transfer_id) pointing to
                    // stock_transfers(tenant_id, id), so a mutation can only reference a transfer
                    // of the same tenant. Deleting a transfer also deletes its mutation rows.
                    table.ForeignKey(
                        name: "FK_stock_transfer_mutations_stock_transfers_tenant_id_transfer~",
                        columns: x => new { x.tenant_id, x.transfer_id },
                        principalTable: "stock_transfers",
                        principalColumns: new[] { "tenant_id", "id" },
                        principalSchema: "jallavan",
                        onDelete: ReferentialAction.Cascade);
                });

            // The column order lets the database return one tenant's transfer history already
            // sorted by occurred_at.
            migrationBuilder.CreateIndex(
                name: "ix_stock_transfer_mutations_tenant_id_transfer_id_occurred_at",
                table: "stock_transfer_mutations",
                columns: new[] { "tenant_id", "transfer_id", "occurred_at" });
        }

        /// <inheritdoc />
        private void DownStockTransferMutations(MigrationBuilder migrationBuilder)
        {
            // The table is dropped before the constraints are removed. The constraints are on
            // unrelated tables, so the steps after this one do not depend on each other's order.
            migrationBuilder.DropTable(
                name: "stock_transfer_mutations");

            migrationBuilder.DropCheckConstraint(
                name: "ck_categories_mirror_is_pos",
                table: "categories");

            migrationBuilder.DropCheckConstraint(
                name: "ck_categories_scope",
                table: "categories");

            migrationBuilder.DropCheckConstraint(
                name: "ck_categories_source_is_pos",
                table: "categories");

            migrationBuilder.DropCheckConstraint(
                name: "ck_customers_customer_group",
                table: "customers");

            migrationBuilder.DropCheckConstraint(
                name: "ck_user_role_assignments_scope",
                table: "user_role_assignments");
        }
    }
}
