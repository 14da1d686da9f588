#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Jallavan.Infrastructure.FoundationDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260915063943_DeviceActivationLifecycle")]
public partial class DeviceActivationLifecycle : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
