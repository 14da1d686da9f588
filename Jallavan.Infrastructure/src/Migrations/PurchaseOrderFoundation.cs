/*
 * Blocks rolling back this EF Core migration: its Down step throws rather than undoing schema
 * changes.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Jallavan.Infrastructure.Migrations;

public partial class PurchaseOrderFoundation : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverting past this migration fails here before any rollback operations are built.
        throw new NotSupportedException("JALLAVAN migrations are forward-only; destructive rollback is disabled.");
    }
}
