/*
 * Declares an EF Core migration that cannot be reverted, because its Down step throws.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class IdentityFoundation : Migration
{
    /// <summary>
    /// Any downgrade to an earlier migration fails when it reaches this one.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("Forward-only identity schema. Use a reviewed corrective migration; never drop identity/history.");
}
