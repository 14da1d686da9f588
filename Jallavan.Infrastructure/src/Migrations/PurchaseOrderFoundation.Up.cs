/*
 * Defines the forward step of a migration that creates a tenant-scoped table pairing a receiving
 * draft line with a purchase order line and a proposed quantity. Every foreign key includes
 * tenant_id, so both sides of an allocation must belong to the same tenant, and deletes of
 * referenced rows are restricted. After the table exists, Up hands the same builder to
 * AddPurchaseOrderGuards.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

public partial class PurchaseOrderFoundation
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ------------------------------------------------------------------
        // Receiving Draft Purchase Order Allocations
        // ------------------------------------------------------------------
        migrationBuilder.CreateTable(
            name: "receiving_draft_purchase_order_allocations",
            schema: "jallavan",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                tenant_id = table.Column<Guid>(type: "uuid", nullable: false),
                receiving_draft_id = table.Column<Guid>(type: "uuid", nullable: false),
                receiving_draft_line_id = table.Column<Guid>(type: "uuid", nullable: false),
                purchase_order_id = table.Column<Guid>(type: "uuid", nullable: false),
                purchase_order_line_id = table.Column<Guid>(type: "uuid", nullable: false),
                proposed_quantity = table.Column<decimal>(type: "numeric(19,4)", nullable: false)
            },
            constraints: table =>
            {
                // The key is id alone, so an id must be unique across all tenants even though
                // every foreign key is tenant-qualified.
                table.PrimaryKey("PK_receiving_draft_purchase_order_allocations", x => x.id);
                // Zero and negative proposals are rejected; with scale 4 the smallest value kept
                // is 0.0001.
                table.CheckConstraint("ck_receiving_draft_po_proposal", "proposed_quantity > 0");
                // The three-column key ties the line to the stated purchase order within the
                // tenant, so the principal table needs a key over (tenant_id, purchase_order_id,
                // id); Restrict blocks deleting a purchase order line that still has allocations.
                table.ForeignKey(
                    name: "FK_receiving_draft_purchase_order_allocations_purchase_order_l~",
                    columns: x => new { x.tenant_id, x.purchase_order_id, x.purchase_order_line_id },
                    principalTable: "purchase_order_lines",
                    principalColumns: new[] { "tenant_id", "purchase_order_id", "id" },
                    principalSchema: "jallavan",
                    onUpdate: ReferentialAction.NoAction,
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_receiving_draft_purchase_order_allocations_receiving_draft_~",
                    columns: x => new { x.tenant_id, x.receiving_draft_line_id },
                    principalTable: "receiving_draft_lines",
                    principalColumns: new[] { "tenant_id", "id" },
                    principalSchema: "jallavan",
                    onUpdate: ReferentialAction.NoAction,
                    onDelete: ReferentialAction.Restrict);
                // Restrict means allocations must be removed before their receiving draft can be
                // deleted.
                table.ForeignKey(
                    name: "FK_receiving_draft_purchase_order_allocations_receiving_drafts~",
                    columns: x => new { x.tenant_id, x.receiving_draft_id },
                    principalTable: "receiving_drafts",
                    principalColumns: new[] { "tenant_id", "id" },
                    principalSchema: "jallavan",
                    onUpdate: ReferentialAction.NoAction,
                    onDelete: ReferentialAction.Restrict);
            });
        // Called after CreateTable, so anything it adds can refer to the new table.
        AddPurchaseOrderGuards(migrationBuilder);
    }
}
