/*
 * Creates the jallavan.sale_mutations table, which keeps one row per processed sale mutation,
 * keyed by tenant, idempotency key and request fingerprint. A composite foreign key ties each row
 * to a sale of the same tenant.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    public partial class SaleTransactionFoundation : Migration
    {
        /// <summary>
        /// id and processed_at get server-side defaults (uuidv7() and now()), so inserts may omit
        /// them. source_order_id is the only nullable column.
        /// </summary>
        private void UpSaleMutations(MigrationBuilder migrationBuilder)
        {
            // The principal table is created with the schema "jallavan", and this table is created
            // in the same schema.
            migrationBuilder.CreateTable(
                name: "sale_mutations",
                schema: "jallavan",
                columns: table => new {
                    id = table.Column<Guid>(defaultValueSql: "uuidv7()"),
                    tenant_id = table.Column<Guid>(),
                    idempotency_key = table.Column<string>(maxLength: 128),
                    request_fingerprint = table.Column<string>(unicode: false, fixedLength: true, maxLength: 64),
                    sale_id = table.Column<Guid>(),
                    kind = table.Column<string>(maxLength: 40),
                    source_order_id = table.Column<string>(maxLength: 64, nullable: true),
                    processed_at = table.Column<DateTime>(defaultValueSql: "now()"),
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_mutations", x => x.id);
                    // Any kind outside these four values, such as 'REFUND', is rejected by the
                    // database, even though the column allows 40 characters.
                    table.CheckConstraint("ck_sale_mutations_kind", "kind IN ('SALE_CREATED','PAYMENT_RECORDED','PROMOTION_CONSUMED','CART_CONVERTED')");
                    // Referencing sales(tenant_id, id) means a row cannot point at another
                    // tenant's sale. Restrict blocks deleting a sale that still has mutations.
                    table.ForeignKey(
                        name: "FK_sale_mutations_sales_tenant_id_sale_id",
                        columns: x => new { x.tenant_id, x.sale_id },
                        principalSchema: "jallavan",
                        principalTable: "sales",
                        principalColumns: new[] { "tenant_id", "id" },
                        onUpdate: ReferentialAction.NoAction,
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
