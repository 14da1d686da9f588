using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Jallavan.Infrastructure;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

public partial class DevicesPeripheralsFoundation : Migration
{
    /// <summary>
    /// Reverts this migration by dropping its three tables in the jallavan schema; any rows in them
    /// are lost and are not restored.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Binding mutations are dropped before terminal_device_bindings, which is why this table
        // goes first.
        migrationBuilder.DropTable(
            name: "device_binding_mutations",
            schema: "jallavan");

        migrationBuilder.DropTable(
            name: "peripheral_operations",
            schema: "jallavan");

        migrationBuilder.DropTable(
            name: "terminal_device_bindings",
            schema: "jallavan");
    }
}
