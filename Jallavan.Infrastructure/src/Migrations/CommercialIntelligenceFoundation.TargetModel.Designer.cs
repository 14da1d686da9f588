using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#pragma warning disable 219, 612, 618
#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260908093441_CommercialIntelligenceFoundation")]
    partial class CommercialIntelligenceFoundation
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);
        }
    }
}
