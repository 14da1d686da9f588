/*
 * Adds a DRS quantity per merchandise unit to tenant products and ties it to DRS state: it must be
 * positive when ON and zero when OFF. Rollback is refused.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260915155129_DrsQuantityAuthority")]
public partial class DrsQuantityAuthority : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The old constraint is dropped so the replacement can refer to the column added next.
        migrationBuilder.DropCheckConstraint("ck_product_drs", "tenant_products", "jallavan");
        migrationBuilder.Sql("ALTER TABLE jallavan.tenant_products ADD COLUMN IF NOT EXISTS drs_quantity_per_merchandise_unit numeric(18,6) NOT NULL DEFAULT 0");
        // ON rows start at the default 0, which would fail the new "> 0" rule, so they are set to
        // 1.
        migrationBuilder.Sql("UPDATE jallavan.tenant_products SET drs_quantity_per_merchandise_unit = 1 WHERE drs_state = 'ON'");
        migrationBuilder.AddCheckConstraint(
            name: "ck_product_drs",
            table: "tenant_products",
            sql: "(drs_state = 'ON' AND drs_configuration_id IS NOT NULL AND drs_quantity_per_merchandise_unit > 0) OR (drs_state = 'OFF' AND drs_configuration_id IS NULL AND drs_quantity_per_merchandise_unit = 0)",
            schema: "jallavan");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any rollback past this migration throws.
        throw new NotSupportedException("DRS quantity authority is forward-only; use a reviewed corrective migration.");
    }
}
