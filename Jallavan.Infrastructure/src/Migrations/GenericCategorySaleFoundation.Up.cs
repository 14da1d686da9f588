/*
 * Creates the generic_category_sale_policies table in the jallavan schema, tying each policy to a
 * tax class and to a category of the same tenant, and limiting its status and role columns to
 * fixed sets of values. It then passes the same builder to UpGenericSaleLines and then AddGuards,
 * so both run only after this table exists.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class GenericCategorySaleFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Status, minimum_role and allow_sale_without_stock get defaults (ACTIVE, STAFF,
            // false), but inventory_mode has none, so every insert must supply it; both discount
            // caps are nullable.
            migrationBuilder.CreateTable(
                name: "generic_category_sale_policies",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    category_id = table.Column<Guid>(type: "uuid", nullable: false),
                    status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "ACTIVE"),
                    minimum_role = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "STAFF"),
                    max_discount_percent = table.Column<decimal>(type: "numeric", nullable: true),
                    max_discount_price = table.Column<decimal>(type: "numeric", nullable: true),
                    tax_class_id = table.Column<Guid>(type: "uuid", nullable: false),
                    inventory_mode = table.Column<string>(type: "TEXT", nullable: false),
                    allow_sale_without_stock = table.Column<bool>(type: "BOOLEAN", nullable: false, defaultValue: false),
                    created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_generic_category_sale_policies", x => x.id);
                    // Since id alone is already the primary key, the (tenant_id, id) pair is
                    // unique anyway; declaring it as a key lets composite foreign keys target a
                    // policy together with its tenant.
                    table.UniqueConstraint("AK_generic_category_sale_policies_tenant_id_id", x => new { x.tenant_id, x.id });
                    // Both default values, STAFF and ACTIVE, fall inside their allowed sets, so
                    // rows that omit those columns still pass the checks.
                    table.CheckConstraint("ck_generic_category_sale_policies_minimum_role", "minimum_role IN ('STAFF','MANAGER','ADMIN','OWNER')");
                    table.CheckConstraint("ck_generic_category_sale_policies_status", "status IN ('ACTIVE','INACTIVE')");
                    table.CheckConstraint("ck_generic_policy_role", "minimum_role IN ('STAFF','MANAGER','ADMIN','OWNER')");
                    // Restrict blocks deleting a tax class while any policy still points at it.
                    table.ForeignKey(
                        name: "FK_generic_category_sale_policies_tax_classes_tax_class_id",
                        column: x => x.tax_class_id,
                        principalSchema: "jallavan",
                        principalTable: "tax_classes",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Matching on (tenant_id, category_id) against tenant_categories (tenant_id,
                    // id) means a policy can only name a category owned by its own tenant.
                    table.ForeignKey(
                        name: "FK_generic_category_sale_policies_tenant_categories_tenant_id_~",
                        columns: x => new { x.tenant_id, x.category_id },
                        principalSchema: "jallavan",
                        principalTable: "tenant_categories",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict);
                });
            UpGenericSaleLines(migrationBuilder);
            AddGuards(migrationBuilder);
        }
    }
}
