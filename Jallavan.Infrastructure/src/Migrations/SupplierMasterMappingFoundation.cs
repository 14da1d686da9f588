/*
 * EF Core migration for FoundationDbContext whose Down step refuses to run, so this migration can
 * be applied but not rolled back.
 */
namespace Jallavan.Infrastructure.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260908071133_SupplierMasterMappingFoundation")]
public partial class SupplierMasterMappingFoundation : Migration
{
    /// <summary>
    /// Migrating the database to any point before this migration stops here with
    /// NotSupportedException.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) =>
        throw new NotSupportedException("Phase 5C Supplier migration is forward-only.");
}
