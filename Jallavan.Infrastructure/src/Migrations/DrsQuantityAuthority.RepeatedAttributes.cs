using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FoundationDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260915155129_DrsQuantityAuthority")]
public partial class DrsQuantityAuthority : Migration
{
}
