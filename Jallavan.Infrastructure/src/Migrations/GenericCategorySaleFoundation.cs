/*
 * Makes this migration forward-only: rolling it back throws rather than reverting its changes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class GenericCategorySaleFoundation : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Throwing makes any EF Core downgrade past this migration fail.
        throw new NotSupportedException("Forward-only migration: generic Sale policy and immutable transaction evidence cannot be destructively rolled back.");
    }
}
