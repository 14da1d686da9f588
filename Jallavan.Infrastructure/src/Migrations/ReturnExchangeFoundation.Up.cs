/*
 * Creates the exchange_new_lines table in the jallavan schema, then runs UpReturnLines,
 * UpReturnDocuments and AddReturnExchangeGuards in that order. Each row ties a quantity of one
 * tenant product to one return transaction of the same tenant. Alongside that link it stores
 * product and purchase snapshots, a confirmed value with its evidence JSON, and money figures. Ids
 * default to uuidv7() and both timestamps default to now().
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations;

/// <inheritdoc />
public partial class ReturnExchangeFoundation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Amounts use numeric(14,2), gain_percentage uses numeric(8,6), and the VAT rate is an
        // integer in basis points, so 2100 stands for 21%.
        migrationBuilder.CreateTable(
            name: "exchange_new_lines",
            schema: "jallavan",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "uuidv7()"),
                tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                return_transaction_id = table.Column<Guid>(type: "uuid", nullable: false),
                product_id = table.Column<Guid>(type: "uuid", nullable: false),
                fifo_key = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                quantity = table.Column<long>(type: "bigint", nullable: false),
                product_name_snapshot = table.Column<string>(type: "character varying(240)", maxLength: 240, nullable: false),
                purchase_batch_id_snapshot = table.Column<Guid>(type: "uuid", nullable: true),
                purchase_transaction_reference_snapshot = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                unit_cost_snapshot = table.Column<decimal>(type: "numeric(14,2)", nullable: true),
                cogs_snapshot = table.Column<decimal>(type: "numeric(14,2)", nullable: true),
                price_source_snapshot = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                reimbursement_value_confirmed = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                value_discrepancy_amount = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                confirmation_evidence_json = table.Column<string>(type: "text", nullable: false),
                gross = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                net_before_iva = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                vat_rate_basis_points = table.Column<int>(type: "integer", nullable: false),
                vat = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                merchandise_payable = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                operator_margin = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                gain_percentage = table.Column<decimal>(type: "numeric(8,6)", nullable: false),
                drs_total = table.Column<decimal>(type: "numeric(14,2)", nullable: false),
                created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_exchange_new_lines", x => x.id);
                // This alternate key repeats id together with tenant_id and return_transaction_id,
                // so other tables can reference a line through one composite key that also fixes
                // its tenant and transaction.
                table.UniqueConstraint("AK_exchange_new_lines_tenant_id_return_transaction_id_id", x => new { x.tenant_id, x.return_transaction_id, x.id });
                // A quantity of 0 is rejected, as are negative merchandise_payable or drs_total.
                // Other amounts such as value_discrepancy_amount and operator_margin are not
                // checked here.
                table.CheckConstraint("ck_exchange_new_line", "quantity > 0 AND merchandise_payable >= 0 AND drs_total >= 0");
                // The key includes tenant_id, so a line can only point at a return transaction of
                // its own tenant. Deleting the transaction deletes its lines.
                table.ForeignKey(
                    name: "FK_exchange_new_lines_return_transactions_tenant_id_return_tra~",
                    columns: x => new { x.tenant_id, x.return_transaction_id },
                    principalSchema: "jallavan",
                    principalTable: "return_transactions",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Cascade);
                // With Restrict, a tenant product cannot be deleted while any line still
                // references it.
                table.ForeignKey(
                    name: "FK_exchange_new_lines_tenant_products_tenant_id_product_id",
                    columns: x => new { x.tenant_id, x.product_id },
                    principalSchema: "jallavan",
                    principalTable: "tenant_products",
                    principalColumns: new[] { "tenant_id", "id" },
                    onDelete: ReferentialAction.Restrict);
            });
        // These calls run only after the table has been created. Any later step that refers to
        // exchange_new_lines therefore finds the table in place.
        UpReturnLines(migrationBuilder);
        UpReturnDocuments(migrationBuilder);
        AddReturnExchangeGuards(migrationBuilder);
    }
}
