/*
 * Creates the jallavan.commerce_bootstrap_runs table, with its primary key, a fixed set of allowed
 * states and a tenant-scoped link to commerce_channels, then passes the same builder to two
 * further steps, so their operations are queued after this table. The referenced commerce_channels
 * table must already exist, with a key or unique constraint on (tenant_id, id), when this runs.
 * Only payload_id, error_message and leased_until may be null; created_at and updated_at get now()
 * from the database when an insert leaves them out.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class WebshopIntegrationFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "commerce_bootstrap_runs",
                schema: "jallavan",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    channel_id = table.Column<Guid>(type: "uuid", nullable: false),
                    state = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    phase = table.Column<string>(type: "character varying(96)", maxLength: 96, nullable: false),
                    schema_version = table.Column<int>(type: "integer", nullable: false),
                    requested_at_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    requested_window_from_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    requested_window_until_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    requested_window_ends_at_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    execution_window_from_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    execution_window_until_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    execution_window_ends_at_utc = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false),
                    projected_bootstrap_revision = table.Column<long>(type: "bigint", nullable: false),
                    requested_then_version = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    requested_then_target_shape = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    requested_then_http_method = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    requested_then_route_template = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    requested_then_schema = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    payload_sha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    payload_id = table.Column<Guid>(type: "uuid", nullable: true),
                    error_message = table.Column<string>(type: "text", nullable: true),
                    workflow_id = table.Column<Guid>(type: "uuid", nullable: false),
                    requested_by_client_id = table.Column<Guid>(type: "uuid", nullable: false),
                    subject_id = table.Column<Guid>(type: "uuid", nullable: false),
                    idempotency_key = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    leased_until = table.Column<DateTimeOffset>(type: "timestamptz", nullable: true),
                    created_at = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false, defaultValueSql: "now()"),
                    updated_at = table.Column<DateTimeOffset>(type: "timestamptz", nullable: false, defaultValueSql: "now()")
                },
                constraints: table =>
                {
                    // The id column has no database default, so every insert must supply its own
                    // uuid.
                    table.PrimaryKey("PK_commerce_bootstrap_runs", x => x.id);
                    // The database rejects any state outside these five exact, case-sensitive
                    // values, so 'ready' or 'CANCELLED' fails on insert or update. The longest
                    // value, COMPLETED, has 9 characters and fits the 16-character column.
                    table.CheckConstraint("ck_commerce_bootstrap_runs_state", "state IN ('DRY_RUN','READY','RUNNING','COMPLETED','FAILED')");
                    // The key is composite, so a run must name a channel row that carries the same
                    // tenant_id: a run for tenant A that points at a channel of tenant B finds no
                    // (A, channel) row and is refused. Restrict blocks deleting a channel while
                    // any run still points at it. The name ends in ~ because it was cut to
                    // PostgreSQL's 63-character identifier limit.
                    table.ForeignKey(
                        name: "FK_commerce_bootstrap_runs_commerce_channels_tenant_id_channel~",
                        columns: x => new { x.tenant_id, x.channel_id },
                        principalSchema: "jallavan",
                        principalTable: "commerce_channels",
                        principalColumns: new[] { "tenant_id", "id" },
                        onDelete: ReferentialAction.Restrict);
                });
            // These calls add their operations to the same builder after the table above, so
            // anything they add may rely on commerce_bootstrap_runs already existing.
            UpCommerceCredentialsAndDeliveries(migrationBuilder);
            UpWebOrderLines(migrationBuilder);
        }
    }
}
