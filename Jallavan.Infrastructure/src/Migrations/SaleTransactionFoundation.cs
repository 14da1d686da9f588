/*
 * The rollback half of an Entity Framework Core migration for FoundationDbContext, where reverting
 * always fails.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260907114600_SaleTransactionFoundation")]
public partial class SaleTransactionFoundation : Migration
{
    /// <summary>
    /// Throwing halts any rollback before it records schema operations.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("JALLAVAN migrations are forward-only.");
}
