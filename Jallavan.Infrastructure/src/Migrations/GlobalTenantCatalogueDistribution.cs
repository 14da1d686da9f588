using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260927114147_GlobalTenantCatalogueDistribution")]
    public partial class GlobalTenantCatalogueDistribution : Migration
    {
        /// <summary>
        /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); it holds
        /// no further SQL of its own.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
        /// <summary>
        /// EF Core instantiates migrations by reflection and needs this public parameterless
        /// constructor; keep it.
        /// </summary>
        public GlobalTenantCatalogueDistribution()
        {
        }
    }
}
