/*
 * Reshapes the PostgreSQL schema for plan pricing, per-jurisdiction plan capacity,
 * workspace-scoped quota rows, invoices, an outbox table and provider event staging. Up adds the
 * new columns first, backfills the text columns it just added, then creates the tables, indexes
 * and foreign keys that depend on them. Down undoes this in roughly the reverse order: foreign
 * keys first, then the new tables, then the standalone indexes, then the columns. Rolling back
 * discards whatever was written into the dropped columns and tables; re-running Up restores only
 * the defaults and the values the backfill SQL derives.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class PlatformIdentityProvisioning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable columns added to a table that already has rows need a default, so every
            // existing plan starts with CommercialMode, MonthlyPriceCents and MonthlyRequestLimit
            // at 0 and HasExpertAccess false until something rewrites them.
            migrationBuilder.AddColumn<int>(
                name: "CommercialMode",
                table: "access_plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "HasExpertAccess",
                table: "access_plans",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "MonthlyPriceCents",
                table: "access_plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "MonthlyRequestLimit",
                table: "access_plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The three text columns default to the empty string, and that empty value is exactly
            // what the backfill SQL below matches on; changing these defaults would stop the
            // backfill from touching existing rows.
            migrationBuilder.AddColumn<string>(
                name: "ProviderAllocationStrategy",
                table: "access_plans",
                type: "text",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "StripePriceReference",
                table: "access_plans",
                type: "text",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "StripeProductReference",
                table: "access_plans",
                type: "text",
                nullable: false,
                defaultValue: "");

            // Must run after the three AddColumn calls above, because it writes into those
            // columns. Only rows still holding the empty default are rewritten, so values already
            // set are kept. For example, a row whose StripeProductId is abc gets
            // StripeProductReference prod_abc, and its StripePriceReference becomes price_
            // followed by StripePriceId in the same way. ProviderAllocationStrategy becomes the
            // literal plan_default.
            migrationBuilder.Sql(@"
                UPDATE foundation.access_plans SET ""StripeProductReference"" = 'prod_' || ""StripeProductId"" WHERE ""StripeProductReference"" IS NULL OR ""StripeProductReference"" = '';
                UPDATE foundation.access_plans SET ""StripePriceReference"" = 'price_' || ""StripePriceId"" WHERE ""StripePriceReference"" IS NULL OR ""StripePriceReference"" = '';
                UPDATE foundation.access_plans SET ""ProviderAllocationStrategy"" = 'plan_default' WHERE ""ProviderAllocationStrategy"" IS NULL OR ""ProviderAllocationStrategy"" = '';
            ");

            // Existing ledger entries get AlertThreshold 0 and an empty BillingPeriodReference.
            // Nothing in this migration backfills them further.
            migrationBuilder.AddColumn<long>(
                name: "AlertThreshold",
                table: "analysis_quota_ledger_entries",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<string>(
                name: "BillingPeriodReference",
                table: "analysis_quota_ledger_entries",
                type: "text",
                nullable: false,
                defaultValue: "");

            // Existing balance and allocation rows receive Guid.Empty here. No foreign key is
            // placed on these two WorkspaceId columns in this migration, so that value does not
            // have to match a workspace row.
            migrationBuilder.AddColumn<Guid>(
                name: "WorkspaceId",
                table: "analysis_quota_allocation_balances",
                type: "uuid",
                nullable: false,
                defaultValue: Guid.Empty);

            migrationBuilder.AddColumn<Guid>(
                name: "WorkspaceId",
                table: "analysis_quota_allocations",
                type: "uuid",
                nullable: false,
                defaultValue: Guid.Empty);

            // Both referenced tables, access_plans and the jurisdictions table keyed by Code, must
            // already exist when this runs, or the foreign keys in the constraints block fail.
            migrationBuilder.CreateTable(
                name: "plan_capacities",
                schema: "foundation",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccessPlanId = table.Column<Guid>(type: "uuid", nullable: false),
                    JurisdictionCode = table.Column<string>(type: "text", nullable: false),
                    MonthlyRequestLimit = table.Column<int>(type: "integer", nullable: false),
                    AllocationPolicyReference = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_plan_capacities", x => x.Id);
                    // Cascade means deleting an access plan also deletes all of its capacity rows.
                    table.ForeignKey(
                        name: "FK_plan_capacities_access_plans_AccessPlanId",
                        column: x => x.AccessPlanId,
                        principalSchema: "foundation",
                        principalTable: "access_plans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means a jurisdiction cannot be deleted while any capacity row still
                    // points at its code.
                    table.ForeignKey(
                        name: "FK_plan_capacities_jurisdictions_JurisdictionCode",
                        column: x => x.JurisdictionCode,
                        principalSchema: "foundation",
                        principalTable: "jurisdictions",
                        principalColumn: "Code",
                        onDelete: ReferentialAction.Restrict);
                });

            // This column is nullable with no default, so existing allocation rows keep NULL. NULL
            // rows pass the foreign key added at the end of Up, which is why that key can be
            // created without backfilling.
            migrationBuilder.AddColumn<Guid>(
                name: "WorkspaceId",
                table: "access_plan_provider_allocations",
                type: "uuid",
                nullable: true);
            // Every existing event starts with StagingStatus 0. The column is indexed further
            // down.
            migrationBuilder.AddColumn<int>(
                name: "StagingStatus",
                table: "ai_provider_events",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing events keep a NULL ReceivedAt, so readers must handle a missing value.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ReceivedAt",
                table: "ai_provider_events",
                type: "timestamp with time zone",
                nullable: true);

            // HostedPdfUrl and PdfRetrievalReference are the only nullable columns, so an invoice
            // row can be stored before either is known.
            migrationBuilder.CreateTable(
                name: "billing_invoices",
                schema: "foundation",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccessAssignmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    StripeInvoiceId = table.Column<string>(type: "text", nullable: false),
                    AmountCents = table.Column<int>(type: "integer", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    BillingPeriodReference = table.Column<string>(type: "text", nullable: false),
                    HostedPdfUrl = table.Column<string>(type: "text", nullable: true),
                    PdfRetrievalReference = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_billing_invoices", x => x.Id);
                    // PostgreSQL caps identifiers at 63 characters, hence the cut-off name.
                    // Restrict blocks deleting an access assignment that still has invoices.
                    table.ForeignKey(
                        name: "FK_billing_invoices_workspace_access_assignments_AccessAssignm~",
                        column: x => x.AccessAssignmentId,
                        principalSchema: "foundation",
                        principalTable: "workspace_access_assignments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Only ProcessedAt, CorrelationId and CausationId may be NULL, so a message can be
            // inserted without any of them.
            migrationBuilder.CreateTable(
                name: "outbox_messages",
                schema: "foundation",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    Payload = table.Column<string>(type: "jsonb", maxLength: 10000, nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ProcessedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CorrelationId = table.Column<Guid>(type: "uuid", nullable: true),
                    CausationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_outbox_messages", x => x.Id);
                });

            // The unique pair allows at most one capacity row per plan per jurisdiction, and a
            // second insert for the same pair fails. Because AccessPlanId is the leading column,
            // this index also serves lookups by plan alone, so no separate AccessPlanId index is
            // created.
            migrationBuilder.CreateIndex(
                name: "IX_plan_capacities_AccessPlanId_JurisdictionCode",
                schema: "foundation",
                table: "plan_capacities",
                columns: new[] { "AccessPlanId", "JurisdictionCode" },
                unique: true);

            // JurisdictionCode is the second column of the composite index, which does not help
            // searches on it alone. This index covers those searches and the checks made when a
            // jurisdiction is deleted under the Restrict key.
            migrationBuilder.CreateIndex(
                name: "IX_plan_capacities_JurisdictionCode",
                schema: "foundation",
                table: "plan_capacities",
                column: "JurisdictionCode");

            migrationBuilder.CreateIndex(
                name: "IX_access_plan_provider_allocations_WorkspaceId",
                schema: "foundation",
                table: "access_plan_provider_allocations",
                column: "WorkspaceId");

            // Indexes CommercialSnapshotReference, which this migration does not add, so that
            // column must already exist on ai_provider_events.
            migrationBuilder.CreateIndex(
                name: "IX_ai_provider_events_Audit_Snapshot",
                schema: "connector",
                table: "ai_provider_events",
                column: "CommercialSnapshotReference");

            migrationBuilder.CreateIndex(
                name: "ix_ai_provider_events_staging_status",
                schema: "connector",
                table: "ai_provider_events",
                column: "StagingStatus");

            migrationBuilder.CreateIndex(
                name: "IX_billing_invoices_AccessAssignmentId",
                schema: "foundation",
                table: "billing_invoices",
                column: "AccessAssignmentId");

            migrationBuilder.CreateIndex(
                name: "IX_outbox_messages_Type",
                schema: "foundation",
                table: "outbox_messages",
                column: "Type");

            // Added only after the nullable column and its index exist. Restrict blocks deleting a
            // workspace that any allocation row references.
            migrationBuilder.AddForeignKey(
                name: "FK_access_plan_provider_allocations_workspaces_WorkspaceId",
                schema: "foundation",
                table: "access_plan_provider_allocations",
                column: "WorkspaceId",
                principalSchema: "foundation",
                principalTable: "workspaces",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // PostgreSQL requires the referenced RequestEnvelopeReference column to carry a unique
            // or primary key constraint. Every non-NULL value already present in
            // ai_provider_events must also match a request row, or the statement fails. Cascade
            // removes a request's events when the request is deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_ai_provider_events_ai_provider_requests_RequestEnvelopeRefe~",
                schema: "connector",
                table: "ai_provider_events",
                column: "RequestEnvelopeReference",
                principalSchema: "connector",
                principalTable: "ai_provider_requests",
                principalColumn: "RequestEnvelopeReference",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys go first. Dropping the WorkspaceId column later would otherwise
            // hit a column still tied to the workspaces key.
            migrationBuilder.DropForeignKey(
                name: "FK_access_plan_provider_allocations_workspaces_WorkspaceId",
                schema: "foundation",
                table: "access_plan_provider_allocations");

            // Only this key is removed from ai_provider_events. The table and its
            // RequestEnvelopeReference column stay, since Up did not create them. The name must
            // match the truncated name used in Up exactly.
            migrationBuilder.DropForeignKey(
                name: "FK_ai_provider_events_ai_provider_requests_RequestEnvelopeRefe~",
                schema: "connector",
                table: "ai_provider_events");

            // Dropping these tables also removes their own keys and indexes, which is why the
            // plan_capacities, billing_invoices and outbox_messages indexes are not dropped one by
            // one.
            migrationBuilder.DropTable(
                name: "billing_invoices",
                schema: "foundation");

            migrationBuilder.DropTable(
                name: "outbox_messages",
                schema: "foundation");

            migrationBuilder.DropTable(
                name: "plan_capacities",
                schema: "foundation");

            migrationBuilder.DropIndex(
                name: "IX_access_plan_provider_allocations_WorkspaceId",
                schema: "foundation",
                table: "access_plan_provider_allocations");

            // This drops only the index. The CommercialSnapshotReference column it covered is left
            // in place, since Up did not add it.
            migrationBuilder.DropIndex(
                name: "IX_ai_provider_events_Audit_Snapshot",
                schema: "connector",
                table: "ai_provider_events");

            migrationBuilder.DropIndex(
                name: "ix_ai_provider_events_staging_status",
                schema: "connector",
                table: "ai_provider_events");

            // Dropping the plan columns discards any prices, limits and references stored since Up
            // ran. The backfilled text values can be rebuilt by re-running Up, but the numeric and
            // boolean values return only as their defaults.
            migrationBuilder.DropColumn(
                name: "CommercialMode",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "HasExpertAccess",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "MonthlyPriceCents",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "MonthlyRequestLimit",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "ProviderAllocationStrategy",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "StripePriceReference",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "StripeProductReference",
                table: "access_plans");

            migrationBuilder.DropColumn(
                name: "AlertThreshold",
                table: "analysis_quota_ledger_entries");

            migrationBuilder.DropColumn(
                name: "BillingPeriodReference",
                table: "analysis_quota_ledger_entries");

            migrationBuilder.DropColumn(
                name: "WorkspaceId",
                table: "analysis_quota_allocation_balances");

            migrationBuilder.DropColumn(
                name: "WorkspaceId",
                table: "analysis_quota_allocations");

            // The index on this column was already dropped above, so the column can now be removed
            // without leaving the index behind.
            migrationBuilder.DropColumn(
                name: "WorkspaceId",
                table: "access_plan_provider_allocations");

            migrationBuilder.DropColumn(
                name: "StagingStatus",
                table: "ai_provider_events");

            // After this, ai_provider_events is back to its earlier shape apart from having no
            // foreign key to requests. That key is not recreated here.
            migrationBuilder.DropColumn(
                name: "ReceivedAt",
                table: "ai_provider_events");
        }
    }
}
