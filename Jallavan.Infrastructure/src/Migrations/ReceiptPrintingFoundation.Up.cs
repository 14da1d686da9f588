/*
 * Creates the print_jobs table in the jallavan schema, where each row is one print request for a
 * receipt. A row holds the generated output, both as ESC/POS bytes and a text preview, along with
 * versioned JSON snapshots of the receipt, the payment and the printer settings it was built from.
 * It also holds the claim and lease fields for whichever worker is processing it. Constraints tie
 * a job to receipts and printer targets of the same tenant and store, and limit which claim fields
 * may be set in each state. AddReceiptPrintingGuards runs last, once the table and its keys exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class ReceiptPrintingFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The claim columns (current_claimant, claimed_at, lease_expires_at) are nullable
            // because only a job in PROCESSING carries them. completed_at, failed_at and
            // cancelled_at are nullable and record terminal outcomes. The requested_type and
            // requested_target_id columns are also optional.
            migrationBuilder.CreateTable(
                name: "print_jobs",
                schema: "jallavan",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "text", maxLength: 64, nullable: false),
                    id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    receipt_id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    store_id = table.Column<string>(type: "text", maxLength: 200, nullable: false),
                    type = table.Column<string>(type: "text", maxLength: 25, nullable: false),
                    state = table.Column<string>(type: "text", maxLength: 25, nullable: false),
                    initial_target_id = table.Column<string>(type: "text", maxLength: 200, nullable: true),
                    current_target_id = table.Column<string>(type: "text", maxLength: 200, nullable: true),
                    requested_type = table.Column<string>(type: "text", maxLength: 25, nullable: true),
                    requested_target_id = table.Column<string>(type: "text", maxLength: 200, nullable: true),
                    print_content = table.Column<string>(type: "jsonb", nullable: false),
                    escpos_bytes = table.Column<byte[]>(type: "bytea", nullable: false),
                    text_preview = table.Column<string>(type: "text", nullable: false),
                    generated_receipt_snapshot_version = table.Column<long>(type: "bigint", nullable: false),
                    receipt_content_snapshot = table.Column<string>(type: "jsonb", nullable: false),
                    payment_snapshot = table.Column<string>(type: "jsonb", nullable: false),
                    generated_settings_version = table.Column<long>(type: "bigint", nullable: false),
                    printer_settings_snapshot = table.Column<string>(type: "jsonb", nullable: false),
                    current_claimant = table.Column<string>(type: "text", maxLength: 200, nullable: true),
                    attempt_count = table.Column<int>(type: "integer", nullable: false),
                    claimed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    lease_expires_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    last_error_category = table.Column<string>(type: "text", maxLength: 100, nullable: true),
                    last_error_message = table.Column<string>(type: "text", maxLength: 500, nullable: true),
                    executable_pre_submission_error_code = table.Column<string>(type: "text", maxLength: 100, nullable: true),
                    completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    failed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    created_by = table.Column<string>(type: "text", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    // id alone is the primary key, so two tenants can never share a job id.
                    table.PrimaryKey("PK_print_jobs", x => x.id);
                    // The (tenant_id, id) pair is also declared unique, which gives other tables a
                    // key they can reference with a tenant-scoped composite foreign key.
                    table.UniqueConstraint("AK_print_jobs_tenant_id_id", x => new { x.tenant_id, x.id });
                    // A PROCESSING row needs a claimant, a claimed_at time and a current target,
                    // and a lease_expires_at that is set must be later than claimed_at. Any other
                    // state must have all three claim fields null. For example, moving a job from
                    // PROCESSING to COMPLETED is rejected unless the same update clears
                    // current_claimant, claimed_at and lease_expires_at.
                    table.CheckConstraint("ck_print_job_claim", "attempt_count >= 0 AND ((state='PROCESSING' AND current_claimant IS NOT NULL AND claimed_at IS NOT NULL AND lease_expires_at > claimed_at AND current_target_id IS NOT NULL) OR (state<>'PROCESSING' AND current_claimant IS NULL AND claimed_at IS NULL AND lease_expires_at IS NULL))");
                    // The comparison is case-sensitive in PostgreSQL, so a value such as 'pending'
                    // fails this check.
                    table.CheckConstraint("ck_print_jobs_state", "state IN ('PENDING','PROCESSING','COMPLETED','FAILED','CANCELLED')");
                    // The longest allowed value, 'REPRINT_RECEIPT', is 15 characters and fits the
                    // column's 25-character limit.
                    table.CheckConstraint("ck_print_jobs_type", "type IN ('ORIGINAL_RECEIPT','REPRINT_RECEIPT')");
                    // Because tenant_id and store_id are part of the key, the current target must
                    // belong to the job's own tenant and store. While current_target_id is null,
                    // the key is not checked. Restrict blocks deleting a printer target that a job
                    // still points to.
                    table.ForeignKey(
                        name: "FK_print_jobs_printer_targets_tenant_id_store_id_current_targe~",
                        columns: x => new { x.tenant_id, x.store_id, x.current_target_id },
                        principalSchema: "jallavan",
                        principalTable: "printer_targets",
                        principalColumns: new[] { "tenant_id", "store_id", "id" },
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // This key applies the same tenant and store rule to the target first chosen
                    // for the job, and it is likewise skipped when initial_target_id is null.
                    table.ForeignKey(
                        name: "FK_print_jobs_printer_targets_tenant_id_store_id_initial_targe~",
                        columns: x => new { x.tenant_id, x.store_id, x.initial_target_id },
                        principalSchema: "jallavan",
                        principalTable: "printer_targets",
                        principalColumns: new[] { "tenant_id", "store_id", "id" },
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                    // receipt_id is required, so every job points to a receipt in its own tenant
                    // and store. That receipt cannot be deleted while the job exists.
                    table.ForeignKey(
                        name: "FK_print_jobs_receipts_tenant_id_store_id_receipt_id",
                        columns: x => new { x.tenant_id, x.store_id, x.receipt_id },
                        principalSchema: "jallavan",
                        principalTable: "receipts",
                        principalColumns: new[] { "tenant_id", "store_id", "id" },
                        onDelete: ReferentialAction.Restrict,
                        onUpdate: ReferentialAction.NoAction);
                });
            // This call comes after CreateTable so that whatever it adds can rely on print_jobs
            // and its keys already being present.
            AddReceiptPrintingGuards(migrationBuilder);
        }
    }
}
