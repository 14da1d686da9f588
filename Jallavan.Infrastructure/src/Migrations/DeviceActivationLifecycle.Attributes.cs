using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20260915063943_DeviceActivationLifecycle")]
    public partial class DeviceActivationLifecycle : Migration
    {
    }
}
