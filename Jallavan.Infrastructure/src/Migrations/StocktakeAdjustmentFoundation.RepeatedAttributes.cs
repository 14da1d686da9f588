using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

namespace Jallavan.Infrastructure.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260907163048_StocktakeAdjustmentFoundation")]
public partial class StocktakeAdjustmentFoundation : Migration
{
}
