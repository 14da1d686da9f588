#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260909123909_CartLineManualPricingFoundation")]
public partial class CartLineManualPricingFoundation : Migration
{
}
