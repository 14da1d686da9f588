/*
 * Widens the database check constraints so that manual line pricing can be stored. Up replaces
 * five CHECK constraints in the jallavan schema with versions whose allowed-value lists include
 * new codes, and Down puts the narrower lists back. Each constraint is dropped and then re-added
 * under the same name, since adding a second constraint with a name that is still in use would
 * clash. In both methods every drop runs before any add. The four discount-source constraints
 * share one value list, and the cart mutation kind list gains two entries.
 */
#nullable disable

using Jallavan.Infrastructure;

namespace Jallavan.Infrastructure.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FoundationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260909123909_CartLineManualPricingFoundation")]
    /// <summary>
    /// Widens the discount source and cart mutation kind check constraints for per-line cart manual pricing.
    /// </summary>
    public partial class CartLineManualPricingFoundation : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping first frees this name for the wider version added below, so the column has
            // no value restriction until that add runs.
            migrationBuilder.DropCheckConstraint(
name: "ck_sale_pricing_portions_discount_source",
                table: "sale_pricing_portions",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_return_portion_allocations_discount_source",
                table: "return_portion_allocations",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_exchange_new_portions_discount_source",
                table: "exchange_new_portions",
                schema: "jallavan");

            // This table's column is exclusive_discount_source rather than discount_source, so its
            // constraint text differs from the other three even though the allowed values match.
            migrationBuilder.DropCheckConstraint(
                name: "ck_cart_pricing_portions_exclusive_discount_source",
                table: "cart_pricing_portions",
                schema: "jallavan");

            // The kind constraint is replaced in the same pass so that cart mutation rows can
            // record the new manual pricing events.
            migrationBuilder.DropCheckConstraint(
                name: "ck_cart_mutations_kind",
                table: "cart_mutations",
                schema: "jallavan");

            // MANUAL_AKCIO is added alongside NONE, LINE and PROMOTION, and rows that already
            // exist stay valid because all the old values are kept.
            migrationBuilder.AddCheckConstraint(
                name: "ck_sale_pricing_portions_discount_source",
                table: "sale_pricing_portions",
                sql: "discount_source IN ('NONE','LINE','PROMOTION','MANUAL_AKCIO')",
                schema: "jallavan");

            migrationBuilder.AddCheckConstraint(
                name: "ck_return_portion_allocations_discount_source",
                table: "return_portion_allocations",
                sql: "discount_source IN ('NONE','LINE','PROMOTION','MANUAL_AKCIO')",
                schema: "jallavan");

            migrationBuilder.AddCheckConstraint(
                name: "ck_exchange_new_portions_discount_source",
                table: "exchange_new_portions",
                sql: "discount_source IN ('NONE','LINE','PROMOTION','MANUAL_AKCIO')",
                schema: "jallavan");

            // These are the same four values as in the other tables, checked against
            // exclusive_discount_source.
            migrationBuilder.AddCheckConstraint(
                name: "ck_cart_pricing_portions_exclusive_discount_source",
                table: "cart_pricing_portions",
                sql: "exclusive_discount_source IN ('NONE','LINE','PROMOTION','MANUAL_AKCIO')",
                schema: "jallavan");

            // MANUAL_AKCIO_APPLIED and MANUAL_PRICING_REMOVED are added, and all fifteen earlier
            // kinds remain, which gives seventeen.
            migrationBuilder.AddCheckConstraint(
                name: "ck_cart_mutations_kind",
                table: "cart_mutations",
                sql: "kind IN ('CREATED','PRODUCT_ADDED','GENERIC_ITEM_ADDED','QUANTITY_CHANGED','PRODUCT_REMOVED','LINE_DISCOUNT_APPLIED','LINE_DISCOUNT_REMOVED','MANUAL_AKCIO_APPLIED','MANUAL_PRICING_REMOVED','CART_DISCOUNT_APPLIED','CART_DISCOUNT_REMOVED','HELD','RESUMED','ABANDONED','CHECKOUT_PREPARED','CONVERTED','REPRICED')",
                schema: "jallavan");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Down mirrors Up: it drops the five wider constraints by the same names before
            // restoring the narrower lists, so the names in both methods must stay in step.
            migrationBuilder.DropCheckConstraint(
name: "ck_sale_pricing_portions_discount_source",
                table: "sale_pricing_portions",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_return_portion_allocations_discount_source",
                table: "return_portion_allocations",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_exchange_new_portions_discount_source",
                table: "exchange_new_portions",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_cart_pricing_portions_exclusive_discount_source",
                table: "cart_pricing_portions",
                schema: "jallavan");

            migrationBuilder.DropCheckConstraint(
                name: "ck_cart_mutations_kind",
                table: "cart_mutations",
                schema: "jallavan");

            // This restores the three-value list. Where the database checks existing rows when a
            // constraint is added, any row that already stores MANUAL_AKCIO would make this
            // rollback step fail.
            migrationBuilder.AddCheckConstraint(
                name: "ck_sale_pricing_portions_discount_source",
                table: "sale_pricing_portions",
                sql: "discount_source IN ('NONE','LINE','PROMOTION')",
                schema: "jallavan");

            migrationBuilder.AddCheckConstraint(
                name: "ck_return_portion_allocations_discount_source",
                table: "return_portion_allocations",
                sql: "discount_source IN ('NONE','LINE','PROMOTION')",
                schema: "jallavan");

            migrationBuilder.AddCheckConstraint(
                name: "ck_exchange_new_portions_discount_source",
                table: "exchange_new_portions",
                sql: "discount_source IN ('NONE','LINE','PROMOTION')",
                schema: "jallavan");

            migrationBuilder.AddCheckConstraint(
                name: "ck_cart_pricing_portions_exclusive_discount_source",
                table: "cart_pricing_portions",
                sql: "exclusive_discount_source IN ('NONE','LINE','PROMOTION')",
                schema: "jallavan");

            // This restores the fifteen earlier kinds. Rows holding MANUAL_AKCIO_APPLIED or
            // MANUAL_PRICING_REMOVED would conflict with this list in the same way.
            migrationBuilder.AddCheckConstraint(
                name: "ck_cart_mutations_kind",
                table: "cart_mutations",
                sql: "kind IN ('CREATED','PRODUCT_ADDED','GENERIC_ITEM_ADDED','QUANTITY_CHANGED','PRODUCT_REMOVED','LINE_DISCOUNT_APPLIED','LINE_DISCOUNT_REMOVED','CART_DISCOUNT_APPLIED','CART_DISCOUNT_REMOVED','HELD','RESUMED','ABANDONED','CHECKOUT_PREPARED','CONVERTED','REPRICED')",
                schema: "jallavan");
        }
    }
}
