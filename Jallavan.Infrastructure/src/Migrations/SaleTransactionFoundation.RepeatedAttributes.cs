#nullable disable

namespace Jallavan.Infrastructure.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Infrastructure;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260907114600_SaleTransactionFoundation")]
public partial class SaleTransactionFoundation : Migration
{
}
