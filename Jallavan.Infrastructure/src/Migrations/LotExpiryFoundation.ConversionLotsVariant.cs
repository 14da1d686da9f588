/*
 * Adds six nullable columns to the Jallavan_Conversion_Lots table, as an EF Core migration bound
 * to FoundationDbContext under the id in the Migration attribute. Up only adds columns, so rows
 * already in the table keep their data and read NULL in every new column. Down drops the same six
 * columns, and whatever they held by then is lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260908132817_LotExpiryFoundation")]
    public partial class LotExpiryFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ADDITIVE-ONLY: six nullable columns on the SHARED/platform-owned lot table.
            // No DROP, no ALTER of site columns, no data destroyed; a lot written before
            // this migration (column never written) must read date_expiration IS NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "date_expiration",
                table: "Jallavan_Conversion_Lots",
                type: "timestamp with time zone",
                nullable: true);

            // Stored as text with no length limit; nullable, so no default value is needed for
            // existing rows.
            migrationBuilder.AddColumn<string>(
                name: "mapping_rule_id",
                table: "Jallavan_Conversion_Lots",
                type: "text",
                nullable: true);

            // Typed as a timestamp with time zone, like date_expiration, not as text or a number;
            // existing lots read NULL here too.
            migrationBuilder.AddColumn<DateTime>(
                name: "mapping_version",
                table: "Jallavan_Conversion_Lots",
                type: "timestamp with time zone",
                nullable: true);

            // Third timestamp column; nullable like the others, so inserts that never set it still
            // succeed.
            migrationBuilder.AddColumn<DateTime>(
                name: "mapping_date",
                table: "Jallavan_Conversion_Lots",
                type: "timestamp with time zone",
                nullable: true);

            // Text column like mapping_rule_id; NULL for every lot written before this migration.
            migrationBuilder.AddColumn<string>(
                name: "source_system",
                table: "Jallavan_Conversion_Lots",
                type: "text",
                nullable: true);

            // Last of the six additions; Down must drop each of them to return the table to its
            // earlier shape.
            migrationBuilder.AddColumn<string>(
                name: "batch_id",
                table: "Jallavan_Conversion_Lots",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the columns in the same order Up added them; each drop deletes that column's
            // values for every row.
            migrationBuilder.DropColumn(name: "date_expiration", table: "Jallavan_Conversion_Lots");

            migrationBuilder.DropColumn(name: "mapping_rule_id", table: "Jallavan_Conversion_Lots");

            migrationBuilder.DropColumn(name: "mapping_version", table: "Jallavan_Conversion_Lots");

            migrationBuilder.DropColumn(name: "mapping_date", table: "Jallavan_Conversion_Lots");

            migrationBuilder.DropColumn(name: "source_system", table: "Jallavan_Conversion_Lots");

            // After this drop, the table has none of the columns Up added.
            migrationBuilder.DropColumn(name: "batch_id", table: "Jallavan_Conversion_Lots");
        }
    }
}
