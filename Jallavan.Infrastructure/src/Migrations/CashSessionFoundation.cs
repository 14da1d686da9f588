/*
 * Migration step for the cash-session tables in the "jallavan" schema. Up makes no changes, while
 * Down removes five cash tables and then two alternate keys on payments and return settlements.
 * Rolling back therefore deletes these tables and their rows, even though Up did not create them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class CashSessionFoundation : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); it holds
        /// no further SQL of its own.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "cash_movements",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "cash_session_mutations",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "cash_session_number_sequences",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "cash_session_settlement_effects",
                schema: "jallavan");

            // cash_sessions is dropped last of the five tables, after the movement, mutation,
            // number-sequence and settlement-effect tables.
            migrationBuilder.DropTable(
                name: "cash_sessions",
                schema: "jallavan");

            // "AK_" is the prefix EF Core uses for alternate keys. PostgreSQL refuses to drop a
            // unique constraint that a foreign key still references, so any such reference from
            // the cash tables must be dropped first.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_return_settlements_tenant_id_id",
                schema: "jallavan",
                table: "return_settlements");

            migrationBuilder.DropUniqueConstraint(
                name: "AK_payments_tenant_id_id",
                schema: "jallavan",
                table: "payments");
        }
    }
}
