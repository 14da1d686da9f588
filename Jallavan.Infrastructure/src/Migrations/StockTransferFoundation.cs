/*
 * Rolls back the stock transfer schema and installs its row guards. Down calls two teardown
 * helpers, removes the guard triggers, drops the nine stock_transfer tables and then swaps the
 * wider check constraints on lot, movement and shortage tables back to narrower value lists.
 * UpGuards attaches PostgreSQL triggers that call functions which must already exist. DownGuards
 * removes the same triggers by the same table lists.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jallavan.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class StockTransferFoundation : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The teardown helpers and DownGuards run first, while the stock_transfer tables they
            // refer to still exist.
            DownLotAllocations(migrationBuilder);
            DownStockTransferMutations(migrationBuilder);
            DownGuards(migrationBuilder);
            // Line, allocation, mutation and sequence tables are dropped ahead of stock_transfers,
            // dispatches and receipts.
            migrationBuilder.DropTable("stock_transfer_dispatch_lines", "jallavan");
            migrationBuilder.DropTable("stock_transfer_lot_allocations", "jallavan");
            migrationBuilder.DropTable("stock_transfer_mutations", "jallavan");
            migrationBuilder.DropTable("stock_transfer_number_sequences", "jallavan");
            migrationBuilder.DropTable("stock_transfer_receipt_lines", "jallavan");
            migrationBuilder.DropTable("stock_transfer_dispatches", "jallavan");
            migrationBuilder.DropTable("stock_transfer_lines", "jallavan");
            migrationBuilder.DropTable("stock_transfer_receipts", "jallavan");
            migrationBuilder.DropTable("stock_transfers", "jallavan");
            // Each constraint is dropped and re-added under the same name, because PostgreSQL
            // cannot edit a check's expression in place.
            migrationBuilder.DropCheckConstraint("ck_lot_quantity_effects_source_type", "lot_quantity_effects", "jallavan");
            migrationBuilder.DropCheckConstraint("ck_lot_quantity_effects_type", "lot_quantity_effects", "jallavan");
            migrationBuilder.DropCheckConstraint("ck_inventory_shortages_source_type", "inventory_shortages", "jallavan");
            migrationBuilder.DropCheckConstraint("ck_inventory_movements_origin", "inventory_movements", "jallavan");
            migrationBuilder.DropCheckConstraint("ck_inventory_movements_source_type", "inventory_movements", "jallavan");
            migrationBuilder.DropCheckConstraint("ck_inventory_movements_type", "inventory_movements", "jallavan");
            migrationBuilder.DropCheckConstraint("ck_inventory_lots_source", "inventory_lots", "jallavan");

            // The restored lists hold no transfer values. PostgreSQL checks existing rows when a
            // constraint is added, so any row still using a value outside a list makes that
            // AddCheckConstraint fail and stops the rollback.
            migrationBuilder.AddCheckConstraint(
                name: "ck_lot_quantity_effects_source_type",
                schema: "jallavan",
                table: "lot_quantity_effects",
                sql: "source_type IN ('BASELINE','SALE_LINE','RETURN_LINE','EXCHANGE_NEW_LINE','RECEIVING_LINE','MANUAL_ADJUSTMENT','STOCKTAKE_LINE','EXPIRY_DISPOSAL')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_lot_quantity_effects_type",
                schema: "jallavan",
                table: "lot_quantity_effects",
                sql: "type IN ('BASELINE_IN','RECEIVING_IN','SALE_OUT','RETURN_IN','EXCHANGE_RETURN_IN','EXCHANGE_SALE_OUT','ADJUSTMENT_IN','ADJUSTMENT_OUT','STOCKTAKE_CORRECTION_IN','STOCKTAKE_CORRECTION_OUT','EXPIRY_DISPOSAL_OUT')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_shortages_source_type",
                schema: "jallavan",
                table: "inventory_shortages",
                sql: "source_type IN ('OPENING','REBASELINE','SALE_LINE','RETURN_DISPOSITION','EXCHANGE_NEW_LINE','STOCKTAKE_LINE','MANUAL_ADJUSTMENT','RECEIVING_LINE')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_movements_origin",
                schema: "jallavan",
                table: "inventory_movements",
                sql: "origin IN ('MIGRATION','ONLINE_POS','OFFLINE_POS','WEBSHOP','MOBILE','STORE_ORDER','RECEIVING','ADJUSTMENT')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_movements_source_type",
                schema: "jallavan",
                table: "inventory_movements",
                sql: "source_type IN ('OPENING','REBASELINE','SALE_LINE','RETURN_DISPOSITION','EXCHANGE_NEW_LINE','STOCKTAKE_LINE','MANUAL_ADJUSTMENT','RECEIVING_LINE')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_movements_type",
                schema: "jallavan",
                table: "inventory_movements",
                sql: "type IN ('OPENING_BALANCE','REBASELINE','SALE_OUT','RETURN_IN','EXCHANGE_RETURN_IN','EXCHANGE_SALE_OUT','ADJUSTMENT_IN','ADJUSTMENT_OUT','RECEIVING_IN')");

            migrationBuilder.AddCheckConstraint(
                name: "ck_inventory_lots_source",
                schema: "jallavan",
                table: "inventory_lots",
                sql: "source IN ('RECEIVING','BASELINE_OBSERVED','ADJUSTMENT_OBSERVED','STOCKTAKE_OBSERVED')");
        }

        /// <summary>
        /// These triggers call jallavan.forbid_evidence_mutation, preserve_identity and
        /// preserve_version, which must already exist in the database before this migration runs.
        /// </summary>
        internal void UpGuards(MigrationBuilder migrationBuilder)
        {
            // These six tables hold dispatch, receipt, allocation and mutation records, so every
            // update or delete on them is sent to forbid_evidence_mutation.
            foreach (var table in new[] { "stock_transfer_dispatches", "stock_transfer_dispatch_lines", "stock_transfer_receipts", "stock_transfer_receipt_lines", "stock_transfer_lot_allocations", "stock_transfer_mutations" })
            {
                // Trigger names are scoped to their table in PostgreSQL, so reusing one name
                // across six tables does not clash. BEFORE ... FOR EACH ROW runs the function
                // before each affected row changes, so it can block or alter that change.
                migrationBuilder.Sql("CREATE TRIGGER immutable_stock_transfer_evidence BEFORE UPDATE OR DELETE ON jallavan." + table + " FOR EACH ROW EXECUTE FUNCTION jallavan.forbid_evidence_mutation();");
            }
            // Only the header and line tables get these triggers. Deletes are not covered here,
            // only updates.
            foreach (var table in new[] { "stock_transfers", "stock_transfer_lines" })
            {
                // A single Sql call carries two CREATE TRIGGER statements separated by a
                // semicolon, one per guard function. Both fire BEFORE UPDATE on the same table.
                migrationBuilder.Sql($"CREATE TRIGGER preserve_identity BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_identity(); CREATE TRIGGER preserve_version BEFORE UPDATE ON jallavan.{table} FOR EACH ROW EXECUTE FUNCTION jallavan.preserve_version();");
            }
        }

        /// <summary>
        /// Its table lists must match UpGuards exactly, or triggers created there would remain
        /// after rollback.
        /// </summary>
        private void DownGuards(MigrationBuilder migrationBuilder)
        {
            foreach (var table in new[] { "stock_transfer_dispatches", "stock_transfer_dispatch_lines", "stock_transfer_receipts", "stock_transfer_receipt_lines", "stock_transfer_lot_allocations", "stock_transfer_mutations" })
            {
                // IF EXISTS keeps the rollback going when a trigger was never created on one of
                // these tables.
                migrationBuilder.Sql("DROP TRIGGER IF EXISTS immutable_stock_transfer_evidence ON jallavan." + table + ";");
            }
            foreach (var table in new[] { "stock_transfers", "stock_transfer_lines" })
            {
                // Drops both triggers that UpGuards created on each table. IF EXISTS lets a partly
                // applied Up still roll back.
                migrationBuilder.Sql($"DROP TRIGGER IF EXISTS preserve_identity ON jallavan.{table}; DROP TRIGGER IF EXISTS preserve_version ON jallavan.{table};");
            }
        }
    }
}
