/*
 * Makes this migration irreversible: its reverse step throws instead of undoing anything.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GlobalCatalogSeedImport : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any rollback through this migration stops here, so its effects can only be changed
            // by a later forward migration.
            throw new global::System.NotSupportedException(
                "JALLAVAN catalog import provenance is forward-only; use a reviewed corrective migration.");
        }
    }
}
