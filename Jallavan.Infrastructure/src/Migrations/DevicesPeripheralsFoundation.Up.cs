/*
 * Reworks the device and peripheral tables in the "jallavan" schema. It drops the
 * print_output_queue table and strips many columns from printers and devices. It moves printers,
 * devices and peripheral_requests from a workstation_id column to a terminal_id column, and adds a
 * peripheral_operations table tied to terminal_device_bindings. Up runs strictly in order: named
 * constraints and indexes on printers go first, then columns are dropped, then new columns are
 * added, and the new table is created last.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class DevicesPeripheralsFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Constraint names must match the existing database names exactly or the drop fails;
            // the trailing ~ is how EF Core marks a name cut down to the provider's identifier
            // length limit.
            migrationBuilder.DropForeignKey(
                name: "FK_printers_tenant_id_store_id_ca~",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropForeignKey(
                name: "FK_printers_tenant_id_store_id_wo~",
                schema: "jallavan",
                table: "printers");

            // Dropping the table discards every row it holds, and Up keeps no copy of that data.
            migrationBuilder.DropTable(
                name: "print_output_queue",
                schema: "jallavan");

            // Both printer indexes are removed by name here, before any printer columns are
            // dropped.
            migrationBuilder.DropIndex(
                name: "ux_printers_binding_default",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropIndex(
                name: "ux_printers_store_name",
                schema: "jallavan",
                table: "printers");

            // Twelve printer columns are dropped in a row, and their stored values are lost.
            migrationBuilder.DropColumn(
                name: "capability",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "connection_url",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "display_name",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "is_default",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "last_successful_at",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "last_used_at",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "location_label",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "metadata_json",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "model",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "status",
                schema: "jallavan",
                table: "printers");

            migrationBuilder.DropColumn(
                name: "updated_at",
                schema: "jallavan",
                table: "printers");

            // No step copies workstation_id values into the terminal_id column added below, so
            // existing links between printers and workstations are not carried over.
            migrationBuilder.DropColumn(
                name: "workstation_id",
                schema: "jallavan",
                table: "printers");

            // The same swap as on printers: peripheral_requests loses workstation_id here and
            // gains terminal_id further down.
            migrationBuilder.DropColumn(
                name: "workstation_id",
                schema: "jallavan",
                table: "peripheral_requests");

            // Six device columns are removed, ending with workstation_id, which terminal_id
            // replaces below.
            migrationBuilder.DropColumn(
                name: "driver_template_id",
                schema: "jallavan",
                table: "devices");

            migrationBuilder.DropColumn(
                name: "endpoint_url",
                schema: "jallavan",
                table: "devices");

            migrationBuilder.DropColumn(
                name: "last_used_at",
                schema: "jallavan",
                table: "devices");

            migrationBuilder.DropColumn(
                name: "status",
                schema: "jallavan",
                table: "devices");

            migrationBuilder.DropColumn(
                name: "updated_at",
                schema: "jallavan",
                table: "devices");

            migrationBuilder.DropColumn(
                name: "workstation_id",
                schema: "jallavan",
                table: "devices");

            // The column is nullable, so existing printers need no value and a printer may have no
            // device.
            migrationBuilder.AddColumn<Guid>(
                name: "device_id",
                schema: "jallavan",
                table: "printers",
                type: "uuid",
                nullable: true);

            // Adding a NOT NULL column to a table that may already hold rows needs a value for
            // those rows, so the defaultValue given here is written into each existing printer.
            migrationBuilder.AddColumn<Guid>(
                name: "terminal_id",
                schema: "jallavan",
                table: "printers",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<Guid>(
                name: "terminal_id",
                schema: "jallavan",
                table: "peripheral_requests",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // binding_id is nullable, so a request may exist without pointing at a binding.
            migrationBuilder.AddColumn<Guid>(
                name: "binding_id",
                schema: "jallavan",
                table: "peripheral_requests",
                type: "uuid",
                nullable: true);

            // The same NOT NULL plus default pattern as printers.terminal_id: every existing
            // device row takes the given default.
            migrationBuilder.AddColumn<Guid>(
                name: "terminal_id",
                schema: "jallavan",
                table: "devices",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // The table has defaults for its status, metadata_json and created_at columns, so an
            // insert that leaves them out still passes the NOT NULL rules: status becomes PENDING,
            // metadata_json becomes an empty JSON object, and created_at is set by the database
            // clock when the row is inserted.
            migrationBuilder.CreateTable(
                name: "peripheral_operations",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    store_id = table.Column<Guid>(type: "uuid", nullable: false),
                    terminal_id = table.Column<Guid>(type: "uuid", nullable: false),
                    binding_id = table.Column<Guid>(type: "uuid", nullable: true),
                    request_id = table.Column<Guid>(type: "uuid", nullable: true),
                    actor_user_id = table.Column<Guid>(type: "uuid", nullable: true),
                    kind = table.Column<string>(type: "text", nullable: false),
                    status = table.Column<string>(type: "text", nullable: false, defaultValue: "PENDING"),
                    protocol = table.Column<string>(type: "text", nullable: false),
                    metadata_json = table.Column<string>(type: "jsonb", nullable: false, defaultValue: "{}"),
                    error_code = table.Column<string>(type: "text", nullable: true),
                    error_message = table.Column<string>(type: "text", nullable: true),
                    duration_ms = table.Column<int>(type: "integer", nullable: true),
                    created_at = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false, defaultValueSql: "NOW()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_peripheral_operations", x => x.id);
                    // Any kind outside these seven strings makes the insert or update fail; a new
                    // operation kind needs this constraint changed as well.
                    table.CheckConstraint("ck_peripheral_operations_kind", "kind IN ('RECEIPT_TEST_PRINT','LABEL_TEST_PRINT','LABEL_PRINT','CASH_DRAWER_TEST','AUTO_CASH_DRAWER','AUTO_RECEIPT_PRINT','RECEIPT_REPRINT')");
                    // Limits status to three values, which includes the PENDING default.
                    table.CheckConstraint("ck_peripheral_operations_status", "status IN ('PENDING','SUCCEEDED','FAILED')");
                    // The key spans four columns, so terminal_device_bindings must have a key or
                    // unique constraint on tenant_id, store_id, terminal_id and id. Under
                    // PostgreSQL's default MATCH SIMPLE rule, a row whose binding_id is null is
                    // not checked at all. Restrict blocks deleting a binding while operations
                    // still reference it.
                    table.ForeignKey(
                        name: "FK_peripheral_operations_terminal_device_bindings_tenant_id_st~",
                        columns: x => new { x.tenant_id, x.store_id, x.terminal_id, x.binding_id },
                        principalSchema: "jallavan",
                        principalTable: "terminal_device_bindings",
                        principalColumns: new[] { "tenant_id", "store_id", "terminal_id", "id" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
