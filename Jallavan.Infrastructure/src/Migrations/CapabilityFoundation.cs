using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    // Declared forward-only: capability grants and their configuration audit evidence are a
    // governance primitive, so Down refuses to act rather than becoming a destructive rollback.
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FoundationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260908143641_CapabilityFoundation")]
    public partial class CapabilityFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Throwing here makes any rollback to a migration before this one fail, both through
            // the database update command and through Migrate calls. The schema and its grant data
            // stay in place.
            throw new NotSupportedException(
                "Forward-only migration: capability grants and configuration audit evidence cannot "
                + "be destructively rolled back.");
        }
    }
}
