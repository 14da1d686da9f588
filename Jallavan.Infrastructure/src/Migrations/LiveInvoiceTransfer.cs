/*
 * Schema migration that admits bank transfers as a payment method and adds storage for live
 * invoice issuance. Up runs one SQL batch that rewrites the check constraints on payments,
 * receipts and return settlements, then creates three tables: bank receipts per invoice operation
 * with provider retry fields, an issuance outbox unique per sale, and per-device protocol
 * capabilities. Down refuses to run.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Jallavan.Infrastructure.Migrations {
    /// <summary>
    /// EF Core applies migrations in the order of this id string and binds this one to
    /// FoundationDbContext's history.
    /// </summary>
    [DbContext(typeof(FoundationDbContext))]
    [Migration("20261117170000_LiveInvoiceTransfer")]
    public sealed class LiveInvoiceTransfer : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Every statement is guarded by IF EXISTS or IF NOT EXISTS, so a rerun does not fail
            // on objects already present. If invoice_bank_receipts already exists without the
            // provider columns, CREATE TABLE is skipped and the ADD COLUMN lines add them. Under
            // the new checks, PENDING is allowed only with TRANSFER: PENDING with CARD is
            // rejected. A return settlement may use TRANSFER only when direction is CUSTOMER_PAYS.
            // Existing rows that break a new check make ADD CONSTRAINT fail, and the migration
            // transaction rolls back.
            migrationBuilder.Sql("""
ALTER TABLE jallavan.payments DROP CONSTRAINT IF EXISTS ck_payments_method;
ALTER TABLE jallavan.payments ADD CONSTRAINT ck_payments_method CHECK (method IN ('CASH','CARD','TRANSFER'));
ALTER TABLE jallavan.payments DROP CONSTRAINT IF EXISTS ck_payments_status;
ALTER TABLE jallavan.payments ADD CONSTRAINT ck_payments_status CHECK (status='COMPLETED' OR (status='PENDING' AND method='TRANSFER'));
ALTER TABLE jallavan.receipts DROP CONSTRAINT IF EXISTS ck_receipts_payment_method_snapshot;
ALTER TABLE jallavan.receipts ADD CONSTRAINT ck_receipts_payment_method_snapshot CHECK (payment_method_snapshot IN ('CASH','CARD','TRANSFER'));
ALTER TABLE jallavan.return_settlements DROP CONSTRAINT IF EXISTS ck_return_settlements_method;
ALTER TABLE jallavan.return_settlements ADD CONSTRAINT ck_return_settlements_method CHECK (method IN ('CASH','CARD') OR (method='TRANSFER' AND direction='CUSTOMER_PAYS'));
CREATE TABLE IF NOT EXISTS jallavan.invoice_bank_receipts(
 tenant_id uuid NOT NULL,store_id uuid NOT NULL,invoice_operation uuid NOT NULL,operation_id uuid NOT NULL,
 sale_id uuid NOT NULL,device_id uuid NOT NULL,receipt_json text NOT NULL,journal_mirrored boolean NOT NULL DEFAULT false,provider_state text NOT NULL DEFAULT 'PENDING',provider_error text,provider_next_at timestamptz NOT NULL DEFAULT now(),
 PRIMARY KEY(tenant_id,store_id,invoice_operation),UNIQUE(tenant_id,store_id,operation_id));
ALTER TABLE jallavan.invoice_bank_receipts ADD COLUMN IF NOT EXISTS provider_state text NOT NULL DEFAULT 'PENDING';
ALTER TABLE jallavan.invoice_bank_receipts ADD COLUMN IF NOT EXISTS provider_error text;
ALTER TABLE jallavan.invoice_bank_receipts ADD COLUMN IF NOT EXISTS provider_next_at timestamptz NOT NULL DEFAULT now();
CREATE TABLE IF NOT EXISTS jallavan.invoice_issuance_outbox(
 tenant_id uuid NOT NULL,store_id uuid NOT NULL,terminal_id uuid NOT NULL,device_id uuid NOT NULL,credential_id uuid NOT NULL,
 invoice_operation uuid NOT NULL,sale_id uuid NOT NULL,request_json text NOT NULL,state text NOT NULL DEFAULT 'PENDING',
 error text,next_attempt_at timestamptz NOT NULL DEFAULT now(),created_at timestamptz NOT NULL,
 PRIMARY KEY(tenant_id,store_id,invoice_operation),UNIQUE(tenant_id,store_id,sale_id));
CREATE INDEX IF NOT EXISTS ix_invoice_issuance_pending ON jallavan.invoice_issuance_outbox(tenant_id,state,next_attempt_at);
CREATE TABLE IF NOT EXISTS jallavan.invoice_client_capabilities(
 tenant_id uuid NOT NULL,device_id uuid NOT NULL,store_id uuid NOT NULL,terminal_id uuid NOT NULL,
 protocol integer NOT NULL,seen_at timestamptz NOT NULL,PRIMARY KEY(tenant_id,device_id));
""", suppressTransaction: false);
        }
        /// <summary>
        /// Throwing stops EF Core from reverting past this migration, so undoing it has to be done
        /// by hand.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException("Live invoice receipts and pending transfers require an explicit financial rollback; their audit records must be preserved.");
    }
}
