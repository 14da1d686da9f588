using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260908162625_GenericCategorySaleFoundation")]
    partial class GenericCategorySaleFoundation
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
        }
    }
}
