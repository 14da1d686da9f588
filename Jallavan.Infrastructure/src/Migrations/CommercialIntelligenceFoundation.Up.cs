/*
 * Creates the per-tenant commercial-intelligence policy table in the jallavan schema, then calls a
 * guard helper on the same migration builder. The table's columns hold cost-basis and reference
 * choices, freshness and savings thresholds, and margin settings. Check constraints restrict the
 * text columns to fixed code sets and keep the numeric settings in range. A restricting foreign
 * key ties each row to a tenant.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the tenant-scoped commercial-intelligence policy table. Its wall is the
    /// tenant-prefixed composite UNIQUE (tenant_id, id) + tenant_id-prefixed FK.
    /// </summary>
    public partial class CommercialIntelligenceFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All columns are non-nullable, so every insert must supply each setting. The text
            // codes fit in 64 characters, and the timestamps are stored without a time zone.
            migrationBuilder.CreateTable(
                name: "commercial_intelligence_policies",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    updated_at = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    version = table.Column<int>(type: "integer", nullable: false),
                    created_by_user_id = table.Column<Guid>(type: "uuid", nullable: false),
                    updated_by_user_id = table.Column<Guid>(type: "uuid", nullable: false),
                    default_cost_basis = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    reference_strategy = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    freshness_days = table.Column<int>(type: "integer", nullable: false),
                    minimum_savings_absolute = table.Column<decimal>(type: "numeric", nullable: false),
                    minimum_savings_percent = table.Column<decimal>(type: "numeric", nullable: false),
                    savings_threshold_mode = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    stale_behavior = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    margin_warning_gap = table.Column<decimal>(type: "numeric", nullable: false),
                    negative_margin_severity = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    cost_increase_threshold_percent = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_commercial_intelligence_policies", x => x.id);
                    // id is already unique through the primary key, so this pair can never
                    // collide; it exists so that other tables can point at (tenant_id, id) with a
                    // foreign key that includes the tenant.
                    table.UniqueConstraint("AK_commercial_intelligence_policies_tenant_id_id", x => new { x.tenant_id, x.id });
                    // Each code check compares exact strings, so values are case-sensitive; for
                    // example, 'product_current_cost' is rejected.
                    table.CheckConstraint("ck_commercial_intelligence_policies_default_cost_basis", "default_cost_basis IN ('LATEST_COMPARABLE_RECEIVING_COST','PREFERRED_SUPPLIER_LATEST_COST','PRODUCT_CURRENT_COST','EXPLICIT_RECEIVING_LINE')");
                    table.CheckConstraint("ck_commercial_intelligence_policies_negative_margin_severity", "negative_margin_severity IN ('INFO','WARNING','HIGH','CRITICAL')");
                    table.CheckConstraint("ck_commercial_intelligence_policies_reference_strategy", "reference_strategy IN ('PREFERRED_MAPPING','LATEST_SUPPLIER_USED')");
                    table.CheckConstraint("ck_commercial_intelligence_policies_savings_threshold_mode", "savings_threshold_mode IN ('BOTH','EITHER')");
                    table.CheckConstraint("ck_commercial_intelligence_policies_stale_behavior", "stale_behavior IN ('EXCLUDE','VISIBLE','ALLOW_FOR_MARGIN')");
                    // A row must pass both this check and the one above on the same column, so
                    // only 'HIGH' or 'CRITICAL' can be stored; 'INFO' and 'WARNING' fail here.
                    table.CheckConstraint("ck_commercial_policy_negative_severity", "negative_margin_severity IN ('HIGH','CRITICAL')");
                    // The percent columns are fractions: 0.05 passes, but 5 fails the upper bound
                    // of 1. margin_warning_gap must stay strictly below 1, while
                    // cost_increase_threshold_percent may equal 1.
                    table.CheckConstraint("ck_commercial_policy_values", "freshness_days >= 0 AND minimum_savings_absolute >= 0 AND minimum_savings_percent >= 0 AND minimum_savings_percent <= 1 AND margin_warning_gap >= 0 AND margin_warning_gap < 1 AND cost_increase_threshold_percent >= 0 AND cost_increase_threshold_percent <= 1");
                    // With Restrict, deleting a tenant that still has policy rows fails until
                    // those rows are removed.
                    table.ForeignKey(
                        name: "FK_commercial_intelligence_policies_tenants_tenant_id",
                        column: x => x.tenant_id,
                        principalSchema: "jallavan",
                        principalTable: "tenants",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });
            // Runs only after CreateTable has been queued within the same Up call.
            AddCommercialIntelligenceGuards(migrationBuilder);
        }
    }
}
