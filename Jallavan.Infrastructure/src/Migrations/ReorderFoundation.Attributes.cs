using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;
#nullable disable
namespace Jallavan.Infrastructure.Migrations
{
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260908114440_ReorderFoundation")]
    /// <inheritdoc/>
    public partial class ReorderFoundation : Migration
    {
    }
}
