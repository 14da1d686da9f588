/*
 * Makes this migration forward-only: asking EF Core to revert it throws an exception instead of
 * building any rollback operations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class StocktakeAdjustmentFoundation : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The throw comes before migrationBuilder is used, so a rollback to an earlier
            // migration stops here with no operations queued.
            throw new NotSupportedException("JALLAVAN Stocktake and Inventory correction evidence is forward-only; use a reviewed corrective migration.");
        }
    }
}
