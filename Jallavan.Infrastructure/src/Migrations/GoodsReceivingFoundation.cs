/*
 * Makes rolling back this migration fail, because its Down method throws instead of reversing any
 * schema changes.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GoodsReceivingFoundation : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any downgrade that has to pass through this migration stops here with
            // NotSupportedException.
            throw new NotSupportedException("Phase 5D Goods Receiving migration is forward-only.");
        }
    }
}
