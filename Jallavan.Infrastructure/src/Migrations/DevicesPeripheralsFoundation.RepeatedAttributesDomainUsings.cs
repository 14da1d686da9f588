using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Metadata;
using Jallavan.Domain;



#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260910135848_DevicesPeripheralsFoundation")]
    public partial class DevicesPeripheralsFoundation : Migration
    {
    }
}
