using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

using Microsoft.EntityFrameworkCore.ChangeTracking;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260912134722_WebshopIntegrationFoundation")]
    public partial class WebshopIntegrationFoundation : Migration
    {
    }
}
