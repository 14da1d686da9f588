/*
 * Registers an Entity Framework Core migration for FoundationDbContext whose rollback step always
 * throws, so reverting the database to a migration before this one stops with an error.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Jallavan.Infrastructure.Migrations;

/// <summary>
/// Migration implementing the Lot &amp; Expiry Foundation. Down is explicitly forbidden.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FoundationDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260908132817_LotExpiryFoundation")]
public partial class LotExpiryFoundation : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// EF Core calls Down when the database is reverted past this migration, and throwing here
    /// makes that revert fail.
    /// </summary>
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        throw new System.NotSupportedException("Forward-only migration: LotExpiryFoundation cannot be rolled back automatically.");
    }
}
