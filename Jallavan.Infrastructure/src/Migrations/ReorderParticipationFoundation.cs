/*
 * Makes this migration forward-only: rolling back through it always fails with
 * NotSupportedException.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class ReorderParticipationFoundation : Migration
{
    /// <summary>
    /// Any revert that reaches this migration stops here, so undoing its schema changes needs a
    /// separate compensating migration.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) =>
        throw new NotSupportedException("ReorderParticipationFoundation is forward-only; create a reviewed compensating migration.");
}
