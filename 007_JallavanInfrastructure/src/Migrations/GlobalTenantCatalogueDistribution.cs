using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260927114147_GlobalTenantCatalogueDistribution")]
    public partial class GlobalTenantCatalogueDistribution : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations by reflection and needs this public parameterless
        /// constructor; keep it.
        /// </summary>
        public GlobalTenantCatalogueDistribution()
        {
        }
    }
}
