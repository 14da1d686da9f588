/*
 * Creates the jallavan.reorder_policy_mutations table as an audit trail of reorder policy changes:
 * one row per change, recording the acting user and role, the action, the quantity, lead time and
 * note values before and after, and which fields changed. Check constraints restrict the action
 * and role values. The table links to its policy through a composite foreign key. AddGuards then
 * runs as the final step of Up.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ReorderFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The quantity columns are stored as text. The previous_* columns allow null and the
            // new_* columns (except new_note) do not, so a row can have no prior values while
            // always carrying the new ones.
            migrationBuilder.CreateTable(
                name: "reorder_policy_mutations",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<string>(type: "text", nullable: false),
                    tenant_id = table.Column<string>(type: "text", nullable: false),
                    policy_id = table.Column<string>(type: "text", nullable: false),
                    actor_username = table.Column<string>(type: "text", nullable: false),
                    actor_role = table.Column<string>(type: "text", nullable: false),
                    action = table.Column<string>(type: "text", nullable: false),
                    previous_minimum_quantity = table.Column<string>(type: "text", nullable: true),
                    previous_maximum_quantity = table.Column<string>(type: "text", nullable: true),
                    previous_lead_time_days = table.Column<int>(type: "integer", nullable: true),
                    previous_note = table.Column<string>(type: "text", nullable: true),
                    new_minimum_quantity = table.Column<string>(type: "text", nullable: false),
                    new_maximum_quantity = table.Column<string>(type: "text", nullable: false),
                    new_lead_time_days = table.Column<int>(type: "integer", nullable: false),
                    new_note = table.Column<string>(type: "text", nullable: true),
                    changed_fields_csv = table.Column<string>(type: "text", nullable: false),
                    occurred_on_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the text id alone, so ids must be unique across all
                    // tenants.
                    table.PrimaryKey("PK_reorder_policy_mutations", x => x.id);
                    table.CheckConstraint("ck_reorder_policy_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')");
                    // PostgreSQL enforces this on every insert and update, so only these two
                    // action values can be stored.
                    table.CheckConstraint("ck_reorder_policy_mutations_action", "action IN ('CREATED','UPDATED')");
                    table.CheckConstraint("ck_reorder_policy_mutations_actor_role", "actor_role IN ('STAFF','MANAGER','ADMIN','OWNER')");
                    // This references reorder_policies by (tenant_id, id), so a mutation can only
                    // point to a policy in its own tenant. Restrict blocks deleting a policy that
                    // still has mutation rows.
                    table.ForeignKey(
                        name: "FK_reorder_policy_mutations_reorder_policies_tenant_id_policy_~",
                        columns: x => new { x.tenant_id, x.policy_id },
                        principalSchema: "jallavan",
                        principalTable: "reorder_policies",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict);
                });
            // Called after CreateTable, so its operations are queued after the table and
            // constraints are created.
            AddGuards(migrationBuilder);
        }
    }
}
