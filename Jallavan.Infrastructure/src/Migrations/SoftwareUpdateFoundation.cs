using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class SoftwareUpdateFoundation : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); it holds
        /// no further SQL of its own.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverts this migration by dropping the three software-update tables from the
            // "jallavan" schema; any rows they hold are lost and are not restored by running Up
            // again.
            migrationBuilder.DropTable(
                name: "software_releases",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "terminal_software_events",
                schema: "jallavan");

            migrationBuilder.DropTable(
                name: "terminal_software_inventory",
                schema: "jallavan");
        }
    }
}
