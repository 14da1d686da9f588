/*
 * Blocks any rollback of the ReorderFoundation schema migration by making its Down step fail.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

public partial class ReorderFoundation : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Throwing here makes EF Core stop when asked to migrate below this point, instead of
        // reverting the schema.
        throw new NotSupportedException(
            "ReorderFoundation is forward-only; create a reviewed compensating migration.");
    }
}
