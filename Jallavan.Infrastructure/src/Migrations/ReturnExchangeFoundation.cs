/*
 * Makes rolling back this database migration unsupported, so a reverse run stops with an error and
 * leaves the schema unchanged.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ReturnExchangeFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Throwing blocks any revert past this migration, so schema changes must come from a
            // later forward migration.
            throw new NotSupportedException("JALLAVAN migrations are forward-only; create a reviewed corrective migration.");
        }
    }
}
