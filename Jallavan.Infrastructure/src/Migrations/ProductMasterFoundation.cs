/*
 * Entity Framework Core migration for FoundationDbContext whose rollback step refuses to run, so
 * schema changes made under it can only move forward.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Jallavan.Infrastructure;
using NpgsqlTypes;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FoundationDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260907080851_ProductMasterFoundation")]
public partial class ProductMasterFoundation : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Throwing aborts any revert at this migration; undoing its changes needs a new migration
        // applying the inverse.
        throw new NotSupportedException("Forward-only migration. Create a reviewed compensating migration instead.");
    }
}
