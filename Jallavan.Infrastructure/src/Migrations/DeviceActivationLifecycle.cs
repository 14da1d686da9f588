using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class DeviceActivationLifecycle : Migration
{
    /// <summary>
    /// This migration's tables come from the model (TenantDbContextFactory.CreateSchema); it holds
    /// no further SQL of its own.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) { }
    /// <summary>
    /// Rolling back is refused so activation and transfer records only ever move forward.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any correction must come from a new reviewed migration.
        throw new NotSupportedException(
            "Device activation and transfer evidence is forward-only; use a reviewed corrective migration.");
    }
}
