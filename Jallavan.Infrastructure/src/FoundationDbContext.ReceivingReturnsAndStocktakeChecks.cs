/*
 * Configures the EF Core model for lot quantity ledgers, baselines, stocktake counts, expiry
 * disposals, purchase orders, receiving, reorder policies and returns. For most entities it only
 * attaches database check constraints written as raw SQL. For a few it also sets column lengths,
 * decimal precision and unique indexes. The SQL names columns in snake_case and compares
 * status-like columns to upper-case text, so the column and value mapping must produce exactly
 * those names and strings or the constraints fail when the schema is created. Partway through, two
 * loops set precision 18 and scale 6 on every decimal property the model holds at that moment.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Works only on the ModelBuilder passed in, so it must run during model building, before the
    /// model is finalized.
    /// </summary>
    private void ConfigureReceivingReturnsAndStocktakeChecks(ModelBuilder builder)
    {
        // One row per quantity movement on a lot or on the unlotted remainder, recording the
        // balance before and after.
        builder.Entity<LotQuantityEffect>(x =>
        {
            x.ToTable("lot_quantity_effects", t =>
            {
                t.HasCheckConstraint("ck_lot_effect_quantity", "quantity > 0");
                t.HasCheckConstraint("ck_lot_effect_after", "after_quantity >= 0");
                // The row must carry its own arithmetic. For example, direction IN with before 5
                // and quantity 2 needs after 7, and OUT with before 5 and quantity 2 needs after
                // 3. Together with the after_quantity >= 0 rule, an OUT can never take more than
                // the before balance.
                t.HasCheckConstraint("ck_lot_effect_arithmetic", "(direction = 'IN' AND after_quantity = before_quantity + quantity) OR (direction = 'OUT' AND after_quantity = before_quantity - quantity)");
                // target and lot_id must agree: a LOT effect names a lot, and an UNLOTTED effect
                // has none.
                t.HasCheckConstraint("ck_lot_effect_target", "(target = 'LOT' AND lot_id IS NOT NULL) OR (target = 'UNLOTTED' AND lot_id IS NULL)");
            });
            // Properties are named as strings here, so the names must match the CLR property
            // names. Precision 18 with scale 6 allows 12 integer digits and 6 decimal places.
            foreach (var property in new[] { "Quantity", "BeforeQuantity", "AfterQuantity" })
                x.Property(property).HasPrecision(18, 6);
            x.Property(p => p.EffectKey).HasMaxLength(300);
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Evidence).HasMaxLength(2000);
            // A given effect key can be stored only once per tenant, so inserting the same effect
            // a second time fails instead of doubling the movement.
            x.HasIndex(p => new { p.TenantId, p.EffectKey }).IsUnique();
            // AreNullsDistinct(false) treats NULL lot ids as equal. Two unlotted effects in the
            // same epoch therefore cannot share a ledger sequence, just as two effects on the same
            // lot cannot.
            x.HasIndex(p => new { p.TenantId, p.AuthorityEpochId, p.LotId, p.LedgerSequence }).IsUnique()
                .AreNullsDistinct(false);
            // Non-unique index with the lot ahead of the epoch, for reading one lot's ledger
            // across epochs.
            x.HasIndex(p => new { p.TenantId, p.LotId, p.AuthorityEpochId, p.LedgerSequence });
            // Supports finding the effects produced by a given source document and line.
            x.HasIndex(p => new { p.TenantId, p.SourceType, p.SourceEntityId, p.SourceLineId });
        });
        builder.Entity<LotBaseline>(x =>
        {
            x.ToTable("lot_baselines");
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.Property(p => p.BalanceQuantity).HasPrecision(18, 6);
            x.Property(p => p.ContextFingerprint).HasMaxLength(64);
            // A tenant's operation id can create at most one baseline, so a repeated operation is
            // rejected by the database.
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
        });
        builder.Entity<LotBaselineAllocation>(x =>
        {
            // Same LOT/UNLOTTED pairing rule as the quantity effects.
            x.ToTable("lot_baseline_allocations", t => t.HasCheckConstraint("ck_lot_baseline_target",
                "(target = 'LOT' AND lot_id IS NOT NULL) OR (target = 'UNLOTTED' AND lot_id IS NULL)"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            x.Property(p => p.Evidence).HasMaxLength(1000);
            x.Property(p => p.SupplierLotNumber).HasMaxLength(256);
            // With nulls not distinct, a baseline can hold at most one UNLOTTED allocation and one
            // allocation per lot.
            x.HasIndex(p => new { p.TenantId, p.BaselineId, p.Target, p.LotId }).IsUnique()
                .AreNullsDistinct(false);
        });
        builder.Entity<StocktakeLotCountAttempt>(x =>
        {
            x.ToTable("stocktake_lot_count_attempts", t => t.HasCheckConstraint("ck_stocktake_lot_quantity",
                "physical_quantity >= 0 AND expected_quantity >= 0"));
            x.Property(p => p.PhysicalQuantity).HasPrecision(18, 6);
            x.Property(p => p.ExpectedQuantity).HasPrecision(18, 6);
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Note).HasMaxLength(1000);
            // The operation id makes each count attempt insert at most once per tenant.
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
            // Left non-unique because a stocktake line can be counted several times for the same
            // target and lot.
            x.HasIndex(p => new { p.TenantId, p.StocktakeLineId, p.Target, p.LotId });
        });
        builder.Entity<ExpiryDisposal>(x =>
        {
            // Both the lot and the overall balance must cover the disposal and be reduced by
            // exactly that quantity. For example, lot_before 10 with quantity 4 needs lot_after 6,
            // and balance_before must be at least 4.
            x.ToTable("expiry_disposals", t => t.HasCheckConstraint("ck_expiry_disposal_quantity",
                "quantity > 0 AND lot_before >= quantity AND lot_after = lot_before - quantity AND balance_before >= quantity AND balance_after = balance_before - quantity"));
            foreach (var property in new[] { "Quantity", "LotBefore", "LotAfter", "BalanceBefore", "BalanceAfter" })
                x.Property(property).HasPrecision(18, 6);
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId, p.LotId });
        });
        // Only EXPIRY_WARNING advisories must name a store and a lot; every other type passes
        // unchecked. ToTable without a name keeps the existing table name.
        builder.Entity<CommercialAdvisory>().ToTable(t => t.HasCheckConstraint("ck_expiry_advisory_lot",
            "type <> 'EXPIRY_WARNING' OR (store_id IS NOT NULL AND lot_id IS NOT NULL)"));
        // In SQL, AND binds tighter than OR. A DRAFT or READY order passes, and any other status
        // needs all four submission fields set.
        builder.Entity<PurchaseOrder>().ToTable(t => t.HasCheckConstraint("ck_purchase_order_submitted",
            "status IN ('DRAFT','READY') OR submit_operation_id IS NOT NULL AND submitted_at_utc IS NOT NULL AND reference IS NOT NULL AND sequence IS NOT NULL"));
        builder.Entity<PurchaseOrderLine>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_purchase_order_line_quantity",
                "supplier_order_quantity > 0 AND ordered_merchandise_quantity > 0 AND (package_multiplier IS NULL OR package_multiplier > 0)");
            t.HasCheckConstraint("ck_purchase_order_line_price",
                "(expected_net_unit IS NULL OR expected_net_unit >= 0) AND (expected_brutto_unit IS NULL OR expected_brutto_unit >= 0) AND (expected_vat_rate IS NULL OR expected_vat_rate BETWEEN 0 AND 1)");
            t.HasCheckConstraint("ck_purchase_order_line_source",
                "(price_source <> 'HISTORICAL_RECEIVING' OR price_source_receiving_line_id IS NOT NULL) AND (price_source <> 'UNKNOWN' OR expected_net_unit IS NULL AND expected_vat_rate IS NULL AND expected_brutto_unit IS NULL)");
        });
        // Received quantity stays between 0 and the original ordered quantity; over-receipt
        // against a line is rejected.
        builder.Entity<PurchaseOrderLineFulfillment>().ToTable(t => t.HasCheckConstraint("ck_po_fulfillment",
            "original_ordered_quantity > 0 AND received_quantity >= 0 AND received_quantity <= original_ordered_quantity"));
        // Same bound for quantity allocated from a receiving line.
        builder.Entity<ReceivingLineAllocationEntitlement>().ToTable(t => t.HasCheckConstraint("ck_receiving_allocation_entitlement",
            "original_allocatable_quantity > 0 AND allocated_quantity >= 0 AND allocated_quantity <= original_allocatable_quantity"));
        builder.Entity<PurchaseOrderReceivingAllocation>().ToTable(t => t.HasCheckConstraint("ck_po_receiving_allocation_quantity",
            "quantity > 0"));
        builder.Entity<ReceivingDraftPurchaseOrderAllocation>().ToTable(t => t.HasCheckConstraint("ck_receiving_draft_po_proposal",
            "proposed_quantity > 0"));
        builder.Entity<DocumentAsset>().ToTable(t =>
        {
            // The PostgreSQL ~ operator requires exactly 64 upper-case hex characters, so a
            // lower-case digest is rejected.
            t.HasCheckConstraint("ck_document_asset_hash", "sha256 ~ '^[0-9A-F]{64}$'");
            t.HasCheckConstraint("ck_document_asset_size", "size_bytes >= 0");
        });
        // A draft links to a goods receiving exactly when it is FINALIZED.
        builder.Entity<ReceivingDraft>().ToTable(t => t.HasCheckConstraint("ck_receiving_draft_finalization",
            "(status='FINALIZED' AND goods_receiving_id IS NOT NULL) OR (status<>'FINALIZED' AND goods_receiving_id IS NULL)"));
        // completed_at is set for the two terminal statuses and empty for the two active ones. Any
        // other status value fails both branches.
        builder.Entity<RecognitionJob>().ToTable(t => t.HasCheckConstraint("ck_recognition_completion", "(status IN ('COMPLETED','FAILED') AND completed_at IS NOT NULL) OR (status IN ('PENDING','RUNNING') AND completed_at IS NULL)"));
        builder.Entity<ReceivingDraftLine>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_receiving_draft_line_quantity", "(supplier_quantity IS NULL OR supplier_quantity > 0) AND (package_multiplier IS NULL OR package_multiplier > 0)");
            // By operator precedence, either no sellable quantity is given, or a physical quantity
            // exists and sellable lies between 0 and physical.
            t.HasCheckConstraint("ck_receiving_draft_line_sellable", "accepted_sellable_quantity IS NULL OR accepted_physical_quantity IS NOT NULL AND accepted_sellable_quantity >= 0 AND accepted_sellable_quantity <= accepted_physical_quantity");
        });
        builder.Entity<ReceivingDraftLot>().ToTable(t => t.HasCheckConstraint("ck_receiving_draft_lot_quantity", "quantity > 0"));
        builder.Entity<ReceivingNumberSequence>().ToTable(t => t.HasCheckConstraint("ck_receiving_sequence", "last_value >= 0"));
        // Only MERCHANDISE lines need a product, a mapping and a non-negative sellable quantity.
        builder.Entity<GoodsReceivingLine>().ToTable(t => t.HasCheckConstraint("ck_goods_receiving_line_merchandise",
            "classification<>'MERCHANDISE' OR product_id IS NOT NULL AND mapping_id IS NOT NULL AND accepted_sellable_quantity >= 0"));
        // remaining_quantity can fall to 0 but never rises above what was received.
        builder.Entity<ReceivedLot>().ToTable(t => t.HasCheckConstraint("ck_received_lot_quantity", "received_quantity > 0 AND remaining_quantity >= 0 AND remaining_quantity <= received_quantity"));
        builder.Entity<ReorderPolicy>().ToTable(t =>
        {
            // Each scope fixes which of store_id and product_id must be present. For example,
            // STORE_PRODUCT needs both, and TENANT needs neither.
            t.HasCheckConstraint("ck_reorder_policy_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL) OR (scope='STORE_PRODUCT' AND store_id IS NOT NULL AND product_id IS NOT NULL)");
            // Every setting is optional, but once set it must be in range. When both are set,
            // minimum_history_days may not exceed lookback_days; for example, 90 and 30 fail.
            t.HasCheckConstraint("ck_reorder_policy_values", "(demand_basis IS NULL OR demand_basis IN ('GROSS_SALES_QUANTITY','NET_SALES_QUANTITY')) AND (package_rounding_mode IS NULL OR package_rounding_mode IN ('ROUND_UP','ROUND_NEAREST','EXACT_IF_ALLOWED')) AND (supplier_resolution_mode IS NULL OR supplier_resolution_mode IN ('PREFERRED_ONLY','PREFERRED_THEN_HISTORICAL_CHEAPEST','EXPLICIT_ONLY')) AND (lookback_days IS NULL OR lookback_days BETWEEN 1 AND 3660) AND (minimum_history_days IS NULL OR minimum_history_days BETWEEN 1 AND 3660) AND (lookback_days IS NULL OR minimum_history_days IS NULL OR minimum_history_days <= lookback_days) AND (target_coverage_days IS NULL OR target_coverage_days BETWEEN 0 AND 3660) AND (default_lead_time_days IS NULL OR default_lead_time_days BETWEEN 0 AND 3660) AND (safety_stock_quantity IS NULL OR safety_stock_quantity >= 0) AND (minimum_suggested_merchandise_quantity IS NULL OR minimum_suggested_merchandise_quantity >= 0) AND (minimum_supplier_order_quantity IS NULL OR minimum_supplier_order_quantity > 0) AND (supplier_order_multiple IS NULL OR supplier_order_multiple > 0) AND (maximum_stock_quantity IS NULL OR maximum_stock_quantity >= 0)");
        });
        // Only the three listed roles may record policy changes.
        builder.Entity<ReorderPolicyMutation>().ToTable(t => t.HasCheckConstraint("ck_reorder_policy_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        builder.Entity<ReorderParticipationMutation>().ToTable(t => t.HasCheckConstraint("ck_reorder_participation_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        builder.Entity<ReorderAcknowledgement>().ToTable(t =>
        {
            // wait_until must be strictly later than occurred_at, so an acknowledgement with zero
            // wait is rejected.
            t.HasCheckConstraint("ck_reorder_acknowledgement_time", "wait_until > occurred_at");
            t.HasCheckConstraint("ck_reorder_acknowledgement_quantity", "recommended_quantity >= 0");
        });
        builder.Entity<ReturnNumberSequence>().ToTable(t => t.HasCheckConstraint("ck_return_sequence", "last_value >= 0"));
        // Returned goods and returned deposit (drs) quantities are each capped by their original
        // quantity.
        builder.Entity<ReturnEntitlement>().ToTable(t => t.HasCheckConstraint("ck_return_entitlement", "original_quantity > 0 AND returned_quantity >= 0 AND returned_quantity <= original_quantity AND original_drs_quantity >= 0 AND returned_drs_quantity >= 0 AND returned_drs_quantity <= original_drs_quantity"));
        builder.Entity<ReturnPortionEntitlement>().ToTable(t => t.HasCheckConstraint("ck_return_portion_entitlement", "original_quantity > 0 AND returned_quantity >= 0 AND returned_quantity <= original_quantity"));
        // Example exchange: new goods 50 and return credit 30 give a balance of 20, so
        // CUSTOMER_PAYS with final_amount_due of 20 plus rounding. With credit 80 the balance is
        // -30, so STORE_REFUNDS with final 30 and zero rounding. A plain return has
        // new_goods_total 0 and a balance of either -credit or 0 with no direction. Negative
        // merchandise credit is allowed only for an exchange without a receipt that has no linked
        // sale or receipt.
        builder.Entity<ReturnTransaction>().ToTable(t => t.HasCheckConstraint("ck_return_arithmetic",
            "(return_merchandise_credit >= 0 OR (type = 'EXCHANGE_WITHOUT_RECEIPT' AND original_sale_id IS NULL AND original_receipt_id IS NULL)) AND return_drs_credit >= 0 AND total_return_credit=return_merchandise_credit+return_drs_credit AND new_goods_total=new_merchandise_payable+new_drs_total AND final_amount_due >= 0 AND ((settlement_direction='CUSTOMER_PAYS' AND exchange_calculated_balance > 0 AND final_amount_due=exchange_calculated_balance+rounding_adjustment) OR (settlement_direction='STORE_REFUNDS' AND exchange_calculated_balance < 0 AND rounding_adjustment=0 AND final_amount_due=-exchange_calculated_balance) OR (settlement_direction IS NULL AND final_amount_due=0)) AND ((type IN ('EXCHANGE_WITH_RECEIPT','EXCHANGE_WITHOUT_RECEIPT') AND exchange_calculated_balance=new_goods_total-total_return_credit) OR (type IN ('RETURN_WITH_RECEIPT','RETURN_WITHOUT_RECEIPT') AND new_goods_total=0 AND (exchange_calculated_balance=-total_return_credit OR (exchange_calculated_balance=0 AND settlement_direction IS NULL)))) AND return_drs_credit >= 0 AND new_drs_total >= 0"));
        // A negative original value is allowed only on a line with no original sale line, and then
        // the credit must equal that value. drs_credit is quantity times fee, for example 3 × 0.50
        // = 1.50.
        builder.Entity<ReturnLine>().ToTable(t => t.HasCheckConstraint("ck_return_line",
            "quantity > 0 AND ((original_base_merchandise_value >= 0 AND merchandise_credit >= 0) OR (original_base_merchandise_value < 0 AND merchandise_credit = original_base_merchandise_value AND original_sale_line_id IS NULL)) AND drs_quantity >= 0 AND drs_fee_snapshot >= 0 AND drs_credit=drs_quantity*drs_fee_snapshot"));
        builder.Entity<ReturnPortionAllocation>().ToTable(t => t.HasCheckConstraint("ck_return_portion_allocation", "quantity > 0 AND merchandise_credit >= 0"));
        // Deposit credit must equal quantity times the fee snapshot, as on return lines.
        builder.Entity<ReturnDrsAllocation>().ToTable(t => t.HasCheckConstraint("ck_return_drs_allocation", "quantity > 0 AND fee_snapshot >= 0 AND credit=quantity*fee_snapshot"));
        // A negative base price forces merchandise_payable to exactly quantity times that price,
        // for example 2 × -5 = -10.
        builder.Entity<ExchangeNewLine>().ToTable(t => t.HasCheckConstraint("ck_exchange_new_line", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND merchandise_payable >= 0) OR (base_unit_price_brutto < 0 AND merchandise_payable = quantity * base_unit_price_brutto)) AND drs_total >= 0"));
        builder.Entity<ExchangeNewPortion>().ToTable(t =>
        {
            // A negative-priced portion must keep its base price unchanged and carry no cart
            // discount.
            t.HasCheckConstraint("ck_exchange_new_portion", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND merchandise_payable >= 0) OR (base_unit_price_brutto < 0 AND applied_unit_price_brutto = base_unit_price_brutto AND merchandise_payable = quantity * base_unit_price_brutto AND cart_discount_total = 0))");
        });
        builder.Entity<ReturnSettlement>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_return_settlement", "amount > 0 AND direction IN ('CUSTOMER_PAYS','STORE_REFUNDS')");
            // Transfers are accepted only when the customer pays; refunds go by cash or card.
            t.HasCheckConstraint("ck_return_settlements_method", "method IN ('CASH','CARD') OR (method='TRANSFER' AND direction='CUSTOMER_PAYS')");
        });
        builder.Entity<ReturnApproval>().ToTable(t => t.HasCheckConstraint("ck_return_approval", "approved_unit_value_brutto >= 0 AND approver_role IN ('MANAGER','ADMIN','OWNER')"));
        // Covers only entity types the model holds when this runs. Properties set to (18, 6)
        // earlier keep the same values.
        foreach (var entity in builder.Model.GetEntityTypes())
            foreach (var property in entity.GetProperties().Where(p => p.ClrType == typeof(decimal)))
                property.SetPrecision(18);
        // Scale 6 is applied in a second pass over the same set of decimal properties.
        foreach (var entity in builder.Model.GetEntityTypes())
            foreach (var property in entity.GetProperties().Where(p => p.ClrType == typeof(decimal)))
                property.SetScale(6);
        // An ACTIVE epoch has no closed_at, and a CLOSED epoch must have one.
        builder.Entity<InventoryTrackingEpoch>().ToTable(t => t.HasCheckConstraint("ck_inventory_epoch", "baseline_quantity >= 0 AND ((status='ACTIVE' AND closed_at IS NULL) OR (status='CLOSED' AND closed_at IS NOT NULL))"));
        // Versions and ledger sequences start at 1, so 0 is never a valid snapshot.
        builder.Entity<StocktakeLine>().ToTable(t => t.HasCheckConstraint("ck_stocktake_line_quantities", "opening_expected_quantity >= 0 AND opening_balance_version >= 1 AND opening_ledger_sequence >= 1"));
        // A barcode multiplier is optional, but when present it must be positive.
        builder.Entity<StocktakeCountAttempt>().ToTable(t => t.HasCheckConstraint("ck_stocktake_count_attempt", "physical_quantity >= 0 AND expected_quantity >= 0 AND balance_version >= 1 AND ledger_sequence >= 1 AND (barcode_multiplier IS NULL OR barcode_multiplier > 0)"));
        builder.Entity<StocktakeApproval>().ToTable(t => t.HasCheckConstraint("ck_stocktake_approval_role", "role IN ('MANAGER','ADMIN','OWNER')"));
    }
}
