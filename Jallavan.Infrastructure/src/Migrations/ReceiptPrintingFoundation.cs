/*
 * Forbids rolling this migration back; any attempt to revert the database past it fails.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class ReceiptPrintingFoundation : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // EF Core calls Down when reverting to an earlier migration, so that update fails
            // here.
            throw new NotSupportedException("JALLAVAN migrations are forward-only; create a reviewed corrective migration.");
        }
    }
}
