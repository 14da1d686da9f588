using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class PackageDrsAndStoreOpeningHours : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); it holds
        /// no further SQL of its own.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
