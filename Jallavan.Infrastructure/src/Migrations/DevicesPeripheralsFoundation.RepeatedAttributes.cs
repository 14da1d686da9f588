using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(FoundationDbContext))]
[Migration("20260910135848_DevicesPeripheralsFoundation")]
public partial class DevicesPeripheralsFoundation : Migration
{
}
