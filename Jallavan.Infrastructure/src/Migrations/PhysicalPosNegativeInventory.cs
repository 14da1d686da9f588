/*
 * Replaces three check constraints in the jallavan schema so a sellable outbound movement may
 * leave a negative quantity only when it is a sale from a POS origin. Shortage rows may record a
 * deduction capped at stock on hand or a full deduction, and balances need only be initialized
 * with a ledger sequence of at least one.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Jallavan.Infrastructure.Migrations;

[DbContext(typeof(FoundationDbContext))]
[Migration("20260922083205_PhysicalPosNegativeInventory")]
public partial class PhysicalPosNegativeInventory : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // The drops come first because the shortage and balance constraints are re-added under the
        // same names.
        m.DropCheckConstraint("ck_inventory_shortage","inventory_shortages","jallavan");
        m.DropCheckConstraint("ck_inventory_movement_nonnegative","inventory_movements","jallavan");
        m.DropCheckConstraint("ck_inventory_balance","inventory_balances","jallavan");
        // With before 3 and requested 5, a row passes as deducted 3, shortage 2, after 0, or as
        // deducted 5, shortage 2, after -2.
        m.AddCheckConstraint("ck_inventory_shortage","inventory_shortages","requested_quantity > 0 AND deducted_quantity >= 0 AND shortage_quantity > 0 AND ((requested_quantity=deducted_quantity+shortage_quantity AND deducted_quantity <= GREATEST(before_quantity,0) AND after_quantity=before_quantity-deducted_quantity AND after_quantity >= 0) OR (deducted_quantity=requested_quantity AND shortage_quantity=requested_quantity-LEAST(requested_quantity,GREATEST(before_quantity,0)) AND after_quantity=before_quantity-requested_quantity))","jallavan");
        m.AddCheckConstraint("ck_inventory_balance","inventory_balances","initialized AND ledger_sequence >= 1","jallavan");
        m.AddCheckConstraint("ck_inventory_movement_negative_authority","inventory_movements","after_quantity >= 0 OR direction='IN' OR NOT affects_sellable OR (direction='OUT' AND type IN ('SALE_OUT','EXCHANGE_SALE_OUT') AND origin IN ('ONLINE_POS','OFFLINE_POS'))","jallavan");
    }
    /// <summary>
    /// Rolling this migration back always throws.
    /// </summary>
    protected override void Down(MigrationBuilder m)=>throw new NotSupportedException("Physical POS negative Inventory is forward-only; use a reviewed corrective migration.");
}
