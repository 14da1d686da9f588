/*
 * Creates the jallavan.return_lines table for the ReturnExchangeFoundation migration. Each row
 * records a returned quantity against an original sale line and its return transaction, with
 * fixed-point credit snapshots. Check constraints and foreign keys enforce value ranges, allowed
 * codes and same-tenant references in the database. The xid row_version column serves as an
 * optimistic concurrency token.
 */
namespace Jallavan.Infrastructure.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class ReturnExchangeFoundation : Migration
{
    /// <inheritdoc />
    private void UpReturnLines(MigrationBuilder migrationBuilder)
    {
        // Money columns use numeric(10,2) and the VAT percentage uses numeric(5,2), so the stored
        // values are exact decimals rather than floating point.
        migrationBuilder.CreateTable(
            name: "return_lines",
            schema: "jallavan",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                return_transaction_id = table.Column<Guid>(type: "uuid", nullable: false),
                original_sale_line_id = table.Column<Guid>(type: "uuid", nullable: false),
                current_operational_product_id = table.Column<Guid>(type: "uuid", nullable: true),
                original_sold_product_id = table.Column<Guid>(type: "uuid", nullable: false),
                type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                quantity = table.Column<int>(type: "integer", nullable: false),
                reason = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                reason_note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                original_base_merchandise_value = table.Column<decimal>(type: "numeric(10,2)", nullable: false),
                original_vat_percentage_snapshot = table.Column<decimal>(type: "numeric(5,2)", nullable: false),
                merchandise_credit = table.Column<decimal>(type: "numeric(10,2)", nullable: false),
                drs_quantity = table.Column<int>(type: "integer", nullable: false),
                drs_fee_snapshot = table.Column<decimal>(type: "numeric(10,2)", nullable: false),
                drs_credit = table.Column<decimal>(type: "numeric(10,2)", nullable: false),
                created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                row_version = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_return_lines", x => x.id);
                // Makes (tenant_id, return_transaction_id, id) unique, so another table can
                // reference a return line through a composite key that also carries its tenant and
                // transaction.
                table.UniqueConstraint("AK_return_lines_tenant_id_return_transaction_id_id", x => new { x.tenant_id, x.return_transaction_id, x.id });
                // The DRS credit must equal quantity times fee exactly; for example, 3 containers
                // at 0.10 must store 0.30. quantity must be at least 1, but drs_quantity may be 0.
                // No constraint links merchandise_credit to the base value.
                table.CheckConstraint("ck_return_line", "quantity > 0 AND original_base_merchandise_value >= 0 AND merchandise_credit >= 0 AND drs_quantity >= 0 AND drs_fee_snapshot >= 0 AND drs_credit=drs_quantity*drs_fee_snapshot");
                table.CheckConstraint("ck_return_lines_reason", "reason IN ('CHANGED_MIND','DAMAGED','WRONG_PRODUCT','QUALITY_ISSUE','OTHER')");
                // Only 'RETURN' is accepted, so inserting any other type value fails.
                table.CheckConstraint("ck_return_lines_type", "type IN ('RETURN')");
                // The composite key only matches a transaction with the same tenant. Restrict
                // blocks deleting a transaction that still has lines. return_transactions must
                // already have a unique (tenant_id, id) key.
                table.ForeignKey(
                    name: "FK_return_lines_return_transactions_tenant_id_return_transacti~",
                    columns: x => new { x.tenant_id, x.return_transaction_id },
                    principalSchema: "jallavan",
                    principalTable: "return_transactions",
                    principalColumns: ["tenant_id", "id"],
                    onDelete: ReferentialAction.Restrict);
                // References sale_lines by id alone, with no tenant column in this key.
                table.ForeignKey(
                    name: "FK_return_lines_sale_lines_original_sale_line_id",
                    column: x => x.original_sale_line_id,
                    principalSchema: "jallavan",
                    principalTable: "sale_lines",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                // current_operational_product_id is nullable, and under PostgreSQL's default MATCH
                // SIMPLE a null skips this check entirely.
                table.ForeignKey(
                    name: "FK_return_lines_tenant_products_tenant_id_current_operational_~",
                    columns: x => new { x.tenant_id, x.current_operational_product_id },
                    principalSchema: "jallavan",
                    principalTable: "tenant_products",
                    principalColumns: ["tenant_id", "id"],
                    onDelete: ReferentialAction.Restrict);
                // The original product is required and must belong to the same tenant as the line.
                table.ForeignKey(
                    name: "FK_return_lines_tenant_products_tenant_id_original_sold_produc~",
                    columns: x => new { x.tenant_id, x.original_sold_product_id },
                    principalSchema: "jallavan",
                    principalTable: "tenant_products",
                    principalColumns: ["tenant_id", "id"],
                    onDelete: ReferentialAction.Restrict);
            });
    }
}
