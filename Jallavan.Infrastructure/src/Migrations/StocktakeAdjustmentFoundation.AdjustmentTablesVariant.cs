/*
 * Defines an EF Core migration that extends the PostgreSQL schema platform for stocktake
 * adjustments. Up adds the integer column adjustment_doc_no_last, defaulting to 0, to three
 * precision tables. It then creates the stocktake_adjustments header table, followed by two child
 * tables keyed to that header. Next it builds their indexes and attaches more foreign keys by
 * name. Down reverses this in dependency order: it drops the keys that were added by name, then
 * drops both child tables before their parent, and finally removes the three columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class StocktakeAdjustmentFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column can be added to a table that already holds rows only if it has a
            // default. Every existing row receives 0, and rows inserted later without a value also
            // get 0.
            migrationBuilder.AddColumn<int>(
                name: "adjustment_doc_no_last",
                schema: "platform",
                table: "tenant_accounting_precisions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Same column, type and default as above, added to location_accounting_precisions.
            // Rows present when the migration runs start at 0.
            migrationBuilder.AddColumn<int>(
                name: "adjustment_doc_no_last",
                schema: "platform",
                table: "location_accounting_precisions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Same column again, on line_item_location_accounting_precisions, with existing rows
            // set to 0.
            migrationBuilder.AddColumn<int>(
                name: "adjustment_doc_no_last",
                schema: "platform",
                table: "line_item_location_accounting_precisions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Header table. The id column has no database default, so every insert must supply the
            // uuid. The numeric(28,0) amount columns hold whole numbers only: PostgreSQL rounds a
            // written 12.5 to 13 and rejects a value with more than 28 digits. The smallint
            // columns accept -32768 to 32767. The bytea snapshot columns store bytes exactly as
            // written, and the nullable ones may be left empty.
            migrationBuilder.CreateTable(
                name: "stocktake_adjustments",
                schema: "platform",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    organization_id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    location_id = table.Column<Guid>(type: "uuid", nullable: false),
                    stocktake_number = table.Column<int>(type: "integer", nullable: false),
                    stocktake_session_id = table.Column<Guid>(type: "uuid", nullable: false),
                    stocktake_session_number = table.Column<int>(type: "integer", nullable: false),
                    finalization_number = table.Column<int>(type: "integer", nullable: false),
                    finalized_stocktake_projection_id = table.Column<Guid>(type: "uuid", nullable: false),
                    financial_scope_fingerprint = table.Column<string>(type: "text", nullable: false),
                    line_delta_fingerprint = table.Column<string>(type: "text", nullable: false),
                    risk_snapshot_fingerprint = table.Column<string>(type: "text", nullable: false),
                    risk_snapshot_schema_version = table.Column<int>(type: "integer", nullable: false),
                    basis_currency_fingerprint = table.Column<string>(type: "text", nullable: false),
                    exchange_rate_fingerprint = table.Column<string>(type: "text", nullable: false),
                    reporting_settings_effective_fingerprint = table.Column<string>(type: "text", nullable: false),
                    reporting_settings_rule_fingerprint = table.Column<string>(type: "text", nullable: false),
                    status = table.Column<short>(type: "smallint", nullable: false),
                    adjustment_direction = table.Column<short>(type: "smallint", nullable: false),
                    adjustment_reason_category = table.Column<short>(type: "smallint", nullable: false),
                    converted_from_legacy_loss_type = table.Column<short>(type: "smallint", nullable: true),
                    counted_basis_details_snapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    legacy_basis_details_snapshot = table.Column<byte[]>(type: "bytea", nullable: true),
                    risk_snapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    legacy_warning_details_snapshot = table.Column<byte[]>(type: "bytea", nullable: true),
                    total_financial = table.Column<decimal>(type: "numeric(28,0)", nullable: false),
                    total_lot_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: false),
                    legacy_estimated_loss = table.Column<decimal>(type: "numeric(28,0)", nullable: true),
                    lot_scoped_current_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: true),
                    optional_valuation_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: true),
                    counted_basis_type = table.Column<short>(type: "smallint", nullable: false),
                    counted_basis_fingerprint = table.Column<string>(type: "text", nullable: false),
                    valuation_tenant_policy_snapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    valuation_location_policy_snapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    review_note = table.Column<string>(type: "text", nullable: true),
                    created_by_user_id = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    updated_by_user_id = table.Column<Guid>(type: "uuid", nullable: true),
                    updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // PostgreSQL backs the primary key with a unique index, so an insert that
                    // repeats an existing id is rejected.
                    table.PrimaryKey("PK_stocktake_adjustments", x => x.id);
                    // With Restrict, deleting a location fails while any adjustment still points
                    // at it, instead of removing those adjustments.
                    table.ForeignKey(
                        name: "FK_stocktake_adjustments_locations_location_id",
                        column: x => x.location_id,
                        principalSchema: "platform",
                        principalTable: "locations",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // The same Restrict rule applies to tenants: a tenant cannot be deleted while
                    // adjustments reference it.
                    table.ForeignKey(
                        name: "FK_stocktake_adjustments_tenants_tenant_id",
                        column: x => x.tenant_id,
                        principalSchema: "platform",
                        principalTable: "tenants",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per adjusted line, tied to a header through stocktake_adjustment_id.
            // Quantities use numeric(19,4), which allows up to 15 digits before the point and 4
            // after, so 2.34567 is stored as 2.3457. The two numeric(18,3) columns keep three
            // decimals, so 0.12345 becomes 0.123. Most before, after and snapshot quantities are
            // nullable and may be empty on any line.
            migrationBuilder.CreateTable(
                name: "stocktake_adjustment_lines",
                schema: "platform",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    stocktake_adjustment_id = table.Column<Guid>(type: "uuid", nullable: false),
                    organization_id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    location_id = table.Column<Guid>(type: "uuid", nullable: false),
                    source_stocktake_item_id = table.Column<Guid>(type: "uuid", nullable: false),
                    item_id = table.Column<Guid>(type: "uuid", nullable: false),
                    variant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    adjustment_direction = table.Column<short>(type: "smallint", nullable: false),
                    counted_basis_type = table.Column<short>(type: "smallint", nullable: false),
                    inventory_effect_blame = table.Column<short>(type: "smallint", nullable: false),
                    blame_source = table.Column<short>(type: "smallint", nullable: false),
                    management_mode_snapshot = table.Column<short>(type: "smallint", nullable: false),
                    retail_unit_id = table.Column<Guid>(type: "uuid", nullable: false),
                    nested_same_variant_lot_count = table.Column<int>(type: "integer", nullable: false),
                    counted_basis_fingerprint = table.Column<string>(type: "text", nullable: false),
                    basis_currency_fingerprint = table.Column<string>(type: "text", nullable: false),
                    exchange_rate_fingerprint = table.Column<string>(type: "text", nullable: false),
                    reporting_settings_effective_fingerprint = table.Column<string>(type: "text", nullable: false),
                    reporting_settings_rule_fingerprint = table.Column<string>(type: "text", nullable: false),
                    financial_scope_snapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    valuation_eligibility_snapshot = table.Column<byte[]>(type: "bytea", nullable: false),
                    estimated_financial_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: false),
                    estimated_lot_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: true),
                    estimated_optional_valuation_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: true),
                    adjustment_delta_quantity = table.Column<decimal>(type: "numeric(19,4)", nullable: false),
                    counted_live_quantity = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    counted_inactive_lot_quantity_display = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    counted_basis_count_display = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_live_quantity_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_inactive_lot_quantity_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    valuable_lot_quantity_reviewed_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_basis_quantity_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_live_quantity_after = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_inactive_lot_quantity_after = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    valuable_lot_quantity_reviewed_after = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_basis_quantity_after = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_live_quantity_snapshot_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_inactive_lot_quantity_snapshot_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    system_input_lot_quantity_snapshot_before = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    stock_unit_cost_snapshot = table.Column<decimal>(type: "numeric(28,0)", nullable: true),
                    retail_unit_cost_snapshot = table.Column<decimal>(type: "numeric(18,3)", nullable: true),
                    basis_count_to_retail_factor = table.Column<decimal>(type: "numeric(18,3)", nullable: true),
                    legacy_actual_quantity = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    legacy_system_quantity = table.Column<decimal>(type: "numeric(19,4)", nullable: true),
                    legacy_adjustment_quantity = table.Column<decimal>(type: "numeric(19,4)", nullable: true)
                },
                constraints: table =>
                {
                    // The line id is the primary key, so it must be supplied and must be unique
                    // across all lines.
                    table.PrimaryKey("PK_stocktake_adjustment_lines", x => x.id);
                    // Composite key: the pair (stocktake_adjustment_id,
                    // nested_same_variant_lot_count) must match a row of
                    // item_lot_accounting_snapshots with the same two values. PostgreSQL only
                    // creates this key if that table already has a primary key or unique
                    // constraint on those two columns. Restrict blocks deleting a referenced
                    // snapshot row.
                    table.ForeignKey(
                        name: "FK_stocktake_adjustment_lines_item_lot_accounting_snapshots_na~",
                        columns: x => new { x.stocktake_adjustment_id, x.nested_same_variant_lot_count },
                        principalSchema: "platform",
                        principalTable: "item_lot_accounting_snapshots",
                        principalColumns: new[] { "stocktake_adjustment_id", "nested_same_variant_lot_count" },
                        onDelete: ReferentialAction.Restrict);
                    // With Cascade, deleting a header also deletes all of its lines, so they need
                    // not be removed first.
                    table.ForeignKey(
                        name: "FK_stocktake_adjustment_lines_stocktake_adjustments_stocktake_~",
                        column: x => x.stocktake_adjustment_id,
                        principalSchema: "platform",
                        principalTable: "stocktake_adjustments",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per lot entry linked to a header. lot_id is nullable, so a link can exist
            // without a lot id. A timestamptz keeps only the instant and not the original offset,
            // so landed_at_offset_minutes is stored in its own integer column. unit_cost and
            // financial_effect are whole-number numeric(28,0) values.
            migrationBuilder.CreateTable(
                name: "stocktake_adjustment_valuation_lot_links",
                schema: "platform",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    stocktake_adjustment_id = table.Column<Guid>(type: "uuid", nullable: false),
                    lot_ordinal = table.Column<int>(type: "integer", nullable: false),
                    organization_id = table.Column<Guid>(type: "uuid", nullable: false),
                    tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    location_id = table.Column<Guid>(type: "uuid", nullable: false),
                    item_id = table.Column<Guid>(type: "uuid", nullable: false),
                    variant_id = table.Column<Guid>(type: "uuid", nullable: false),
                    lot_id = table.Column<Guid>(type: "uuid", nullable: true),
                    source_lot_file_metadata = table.Column<byte[]>(type: "bytea", nullable: false),
                    landed_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    landed_at_offset_minutes = table.Column<int>(type: "integer", nullable: false),
                    unit_cost = table.Column<decimal>(type: "numeric(28,0)", nullable: false),
                    base_currency_currency_fingerprint = table.Column<string>(type: "text", nullable: false),
                    direction = table.Column<short>(type: "smallint", nullable: false),
                    valuation_eligibility_fingerprint = table.Column<string>(type: "text", nullable: false),
                    financial_effect = table.Column<decimal>(type: "numeric(28,0)", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on the link id. The insert must supply it, and a repeated id is
                    // rejected.
                    table.PrimaryKey("PK_stocktake_adjustment_valuation_lot_links", x => x.id);
                    // Here lot_ordinal is matched against nested_same_variant_lot_count in
                    // item_lot_accounting_snapshots. For example, a link for adjustment A with
                    // ordinal 2 needs a snapshot row (A, 2) to exist. Restrict then blocks
                    // deleting that snapshot row while the link remains.
                    table.ForeignKey(
                        name: "FK_stocktake_adjustment_valuation_lot_links_item_lot_accountin~",
                        columns: x => new { x.stocktake_adjustment_id, x.lot_ordinal },
                        principalSchema: "platform",
                        principalTable: "item_lot_accounting_snapshots",
                        principalColumns: new[] { "stocktake_adjustment_id", "nested_same_variant_lot_count" },
                        onDelete: ReferentialAction.Restrict);
                    // With Cascade, deleting a header also removes its lot links.
                    table.ForeignKey(
                        name: "FK_stocktake_adjustment_valuation_lot_links_stocktake_adjustme~",
                        column: x => x.stocktake_adjustment_id,
                        principalSchema: "platform",
                        principalTable: "stocktake_adjustments",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique pair. A projection id can appear with each finalization_number only once: a
            // second (P, 1) fails, while (P, 1) and (P, 2) can coexist.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_repeated_finalization",
                schema: "platform",
                table: "stocktake_adjustments",
                columns: new[] { "finalized_stocktake_projection_id", "finalization_number" },
                unique: true);

            // This non-unique index serves lookups by stocktake number within a tenant and
            // location. Adjustments with the same three values but different finalization
            // numbers are allowed.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_tenant_area_stocktake_no",
                schema: "platform",
                table: "stocktake_adjustments",
                columns: new[] { "tenant_id", "location_id", "stocktake_number" },
                unique: false);

            // PostgreSQL does not index the referencing side of a foreign key by itself. This
            // index lets lookups by location, and the Restrict check when a location is deleted,
            // find rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_stocktake_adjustments_location_id",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "location_id");

            // Unique across five columns. Within one organization, tenant and location, a
            // stocktake_number may repeat only with a different finalization_number. For example,
            // (O, T, L, 7, 1) and (O, T, L, 7, 2) are both accepted, but a second (O, T, L, 7, 1)
            // is rejected.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_adjustment_number",
                schema: "platform",
                table: "stocktake_adjustments",
                columns: new[] { "organization_id", "tenant_id", "location_id", "stocktake_number", "finalization_number" },
                unique: true);

            // Non-unique index on adjustment_direction. It speeds up filtering by that value and
            // rejects nothing.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_an_direction",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "adjustment_direction");

            // Partial, non-unique index; the escaped character in the filter string is >. Only
            // rows with finalization_number above 0 enter the index. Rows with 0 or less are still
            // stored but left out of it. Queries whose condition implies finalization_number > 0
            // can use it.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_an_no_negative",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "finalization_number",
                filter: "\"finalization_number\" \u003e 0");

            // Non-unique index for lookups by the exact reporting_settings_effective_fingerprint
            // text.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_an_reporting_fingerprint",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "reporting_settings_effective_fingerprint");

            // Serves lookups of adjustments by session. It also serves the Restrict check when a
            // stocktake_sessions row is deleted.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_an_session",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "stocktake_session_id");

            // Non-unique index for filtering headers by status value.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustments_an_status",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "status");

            // Non-unique index on lines. Because tenant_id and location_id lead, queries on tenant
            // alone, or on tenant and location, can also use it.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustment_lines_tenant_area_stocktake_no",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                columns: new[] { "tenant_id", "location_id", "stocktake_adjustment_id" });

            // Lets queries fetch all lines of one header. It also lets a cascading delete of a
            // header find its lines without scanning the table.
            migrationBuilder.CreateIndex(
                name: "ix_stocktake_adjustment_lines_adjustment_id",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                column: "stocktake_adjustment_id");

            // Non-unique index for queries on lines by location combined with
            // management_mode_snapshot.
            migrationBuilder.CreateIndex(
                name: "ix_stocktake_adjustment_lines_location_snapshot",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                columns: new[] { "location_id", "management_mode_snapshot" });

            // Matches the composite key's column pair, so joins and key checks against
            // item_lot_accounting_snapshots on that pair are indexed.
            migrationBuilder.CreateIndex(
                name: "IX_stocktake_adjustment_lines_stocktake_adjustment_id_nested~",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                columns: new[] { "stocktake_adjustment_id", "nested_same_variant_lot_count" });

            // Non-unique index for line lookups by tenant, location, item and variant, in that
            // leading order.
            migrationBuilder.CreateIndex(
                name: "ix_stocktake_adjustment_lines_tenant_org_location",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                columns: new[] { "tenant_id", "location_id", "item_id", "variant_id" });

            // Serves lookups of lot links by location.
            migrationBuilder.CreateIndex(
                name: "IX_stocktake_adjustment_valuation_lot_links_location_id",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links",
                column: "location_id");

            // Non-unique, so the same lot may appear in several links. A PostgreSQL btree also
            // indexes rows whose lot_id is null.
            migrationBuilder.CreateIndex(
                name: "ux_stocktake_adjustment_valuation_lot_links_source_lot",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links",
                columns: new[] { "tenant_id", "location_id", "item_id", "variant_id", "lot_id" });

            // Same four leading columns as above but without lot_id. It serves lookups down to the
            // variant level.
            migrationBuilder.CreateIndex(
                name: "ix_stocktake_valuation_lot_links_org",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links",
                columns: new[] { "tenant_id", "location_id", "item_id", "variant_id" });

            // Matches the composite key pair on lot links, so checks and joins against
            // item_lot_accounting_snapshots on it are indexed.
            migrationBuilder.CreateIndex(
                name: "IX_stocktake_adjustment_valuation_lot_links_stocktake_adjustme~",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links",
                columns: new[] { "stocktake_adjustment_id", "lot_ordinal" });

            // Added after all three tables exist. The call succeeds only if
            // platform.stocktake_items has an id key. Restrict then blocks deleting a
            // stocktake_items row that an adjustment's finalized_stocktake_projection_id still
            // references.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustments_stocktake_items_finalized_stocktake_~",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "finalized_stocktake_projection_id",
                principalSchema: "platform",
                principalTable: "stocktake_items",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // A session referenced by any adjustment cannot be deleted while that adjustment
            // exists.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustments_stocktake_sessions_stocktake_session_id",
                schema: "platform",
                table: "stocktake_adjustments",
                column: "stocktake_session_id",
                principalSchema: "platform",
                principalTable: "stocktake_sessions",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // Cascading key from lines to headers, created under its own name so that Down can
            // drop it by that name.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustment_lines_stocktake_adjustments_stocktake~",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                column: "stocktake_adjustment_id",
                principalSchema: "platform",
                principalTable: "stocktake_adjustments",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);

            // This key uses Cascade on the same column, matching the other cascading keys on
            // deletes of an adjustment.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustment_lines_stocktake_adjustments_stocktake~1",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                column: "stocktake_adjustment_id",
                principalSchema: "platform",
                principalTable: "stocktake_adjustments",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);

            // Each line must reference an existing stocktake_items row through
            // source_stocktake_item_id. Restrict blocks deleting that row while the line remains.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustment_lines_stocktake_items_source_stocktake~",
                schema: "platform",
                table: "stocktake_adjustment_lines",
                column: "source_stocktake_item_id",
                principalSchema: "platform",
                principalTable: "stocktake_items",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // A second named key on the lot-link pair, with the same rule: (A, ordinal) must exist
            // in item_lot_accounting_snapshots.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustment_valuation_lot_links_item_lot_accountin~1",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links",
                columns: new[] { "stocktake_adjustment_id", "lot_ordinal" },
                principalSchema: "platform",
                principalTable: "item_lot_accounting_snapshots",
                principalColumns: new[] { "stocktake_adjustment_id", "nested_same_variant_lot_count" },
                onDelete: ReferentialAction.Restrict);

            // Named cascading key from lot links to headers. Deleting a header removes its links.
            migrationBuilder.AddForeignKey(
                name: "FK_stocktake_adjustment_valuation_lot_links_stocktake_adjustme~1",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links",
                column: "stocktake_adjustment_id",
                principalSchema: "platform",
                principalTable: "stocktake_adjustments",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The keys added by name in Up are dropped here by the same names. Keys declared
            // inside CreateTable disappear when their tables are dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustments_stocktake_items_finalized_stocktake_~",
                schema: "platform",
                table: "stocktake_adjustments");

            // Drops the session key. After this, sessions no longer restrict deletes through
            // stocktake_adjustments.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustments_stocktake_sessions_stocktake_session_id",
                schema: "platform",
                table: "stocktake_adjustments");

            // Drops the named cascading key from lines to headers.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustment_lines_stocktake_adjustments_stocktake~",
                schema: "platform",
                table: "stocktake_adjustment_lines");

            // Drops the second named cascading key on the same lines column.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustment_lines_stocktake_adjustments_stocktake~1",
                schema: "platform",
                table: "stocktake_adjustment_lines");

            // Drops the key from lines to stocktake_items.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustment_lines_stocktake_items_source_stocktake~",
                schema: "platform",
                table: "stocktake_adjustment_lines");

            // Drops the named lot-link key to item_lot_accounting_snapshots.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustment_valuation_lot_links_item_lot_accountin~1",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links");

            // Drops the named cascading key from lot links to headers.
            migrationBuilder.DropForeignKey(
                name: "FK_stocktake_adjustment_valuation_lot_links_stocktake_adjustme~1",
                schema: "platform",
                table: "stocktake_adjustment_valuation_lot_links");

            // The child tables go first, because PostgreSQL refuses to drop a table that another
            // table's foreign key still references. Any line rows are lost.
            migrationBuilder.DropTable(
                name: "stocktake_adjustment_lines",
                schema: "platform");

            // Lot links also reference the header, so they must be gone before the header table is
            // dropped. Their rows are lost.
            migrationBuilder.DropTable(
                name: "stocktake_adjustment_valuation_lot_links",
                schema: "platform");

            // The parent table is dropped last, once nothing references it any more.
            migrationBuilder.DropTable(
                name: "stocktake_adjustments",
                schema: "platform");

            // Dropping the column discards its stored values. Running Up again starts every row at
            // 0.
            migrationBuilder.DropColumn(
                name: "adjustment_doc_no_last",
                schema: "platform",
                table: "tenant_accounting_precisions");

            // Same removal on location_accounting_precisions. Stored values are lost.
            migrationBuilder.DropColumn(
                name: "adjustment_doc_no_last",
                schema: "platform",
                table: "location_accounting_precisions");

            // Same removal on line_item_location_accounting_precisions. Stored values are lost.
            migrationBuilder.DropColumn(
                name: "adjustment_doc_no_last",
                schema: "platform",
                table: "line_item_location_accounting_precisions");
        }
    }
}
