/*
 * Rolling back this migration is refused, so inventory schema changes can only be undone by a
 * later corrective migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
public partial class InventoryMovementFoundation : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Updating the database to an earlier migration calls Down, so this exception stops that
        // rollback.
        throw new NotSupportedException("JALLAVAN Inventory evidence is forward-only; use a reviewed corrective migration.");
    }
}
