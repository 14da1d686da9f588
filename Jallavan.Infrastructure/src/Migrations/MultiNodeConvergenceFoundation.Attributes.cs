using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Jallavan.Infrastructure.Migrations {
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(Jallavan.Infrastructure.FoundationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260912115951_MultiNodeConvergenceFoundation")]
    public partial class MultiNodeConvergenceFoundation : Microsoft.EntityFrameworkCore.Migrations.Migration {
    }
}
