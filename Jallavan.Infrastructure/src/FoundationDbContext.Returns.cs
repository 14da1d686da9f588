/*
 * Maps the return and exchange entities onto their tables for Entity Framework Core. It sets check
 * constraints, tenant-scoped composite keys, foreign keys that block deletes, tenant query filters
 * and decimal precision. Most foreign keys include TenantId, and many also include StoreId or the
 * parent transaction id, so a child row cannot point at a parent from another tenant, store or
 * transaction. Every query filter reads the context's TenantId when the query runs. The precision
 * loops at the end go over properties already in the model, so they run after the entity blocks.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureReturns(ModelBuilder b)
    {
        b.Entity<ReturnNumberSequence>(x =>
        {
            // The alternate key (TenantId, StoreId) allows one sequence row per store, and the
            // check stops the counter from going below zero.
            x.ToTable("return_number_sequences", t => t.HasCheckConstraint("ck_return_sequence", "last_value >= 0")); x.HasAlternateKey(y => new { y.TenantId, y.StoreId });
            // The principal key (TenantId, Id) on Store makes the sequence's store belong to the
            // same tenant, and Restrict makes deleting a store that still has a sequence fail.
            x.HasOne<Store>().WithMany().HasForeignKey(y => new { y.TenantId, y.StoreId }).HasPrincipalKey(s => new { s.TenantId, s.Id }).OnDelete(DeleteBehavior.Restrict);
            // Rows whose TenantId differs from the context's current TenantId are left out of
            // every query on this set, unless the query uses IgnoreQueryFilters.
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnEntitlement>(x =>
        {
            // Returned amounts are capped by the original ones: with original_quantity 3,
            // returned_quantity 2 passes and 4 is rejected. DRS quantities follow the same rule,
            // except original_drs_quantity may be 0.
            x.ToTable("return_entitlements", t => t.HasCheckConstraint("ck_return_entitlement", "original_quantity > 0 AND returned_quantity >= 0 AND returned_quantity <= original_quantity AND original_drs_quantity >= 0 AND returned_drs_quantity >= 0 AND returned_drs_quantity <= original_drs_quantity"));
            // This allows one entitlement row per sale line within a tenant.
            x.HasAlternateKey(y => new { y.TenantId, y.SaleId, y.SaleLineId });
            x.HasOne<SaleLine>().WithMany().HasForeignKey(y => new { y.TenantId, y.SaleId, y.SaleLineId }).HasPrincipalKey(s => new { s.TenantId, s.SaleId, s.Id }).OnDelete(DeleteBehavior.Restrict);
            // EF adds the loaded Version to the WHERE clause of updates and deletes, so a row
            // changed in between raises a concurrency exception instead of being overwritten.
            x.Property(y => y.Version).HasDefaultValue(1L).IsConcurrencyToken();
            x.HasIndex(y => new { y.TenantId, y.SaleLineId });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnPortionEntitlement>(x =>
        {
            // This applies the same bounds as the line entitlement without DRS fields, with one
            // row per pricing portion per tenant.
            x.ToTable("return_portion_entitlements", t => t.HasCheckConstraint("ck_return_portion_entitlement", "original_quantity > 0 AND returned_quantity >= 0 AND returned_quantity <= original_quantity")); x.HasAlternateKey(y => new { y.TenantId, y.SalePricingPortionId });
            // Unlike most keys here, this foreign key is the single SalePricingPortionId column,
            // without TenantId.
            x.HasOne<SalePricingPortion>().WithMany().HasForeignKey(y => y.SalePricingPortionId).OnDelete(DeleteBehavior.Restrict);
            x.Property(y => y.Version).HasDefaultValue(1L).IsConcurrencyToken();
            x.HasIndex(y => new { y.TenantId, y.SaleId, y.SaleLineId });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnTransaction>(x =>
        {
            // The rules tie the money columns together. Take an exchange with 25 merchandise
            // credit and 5 DRS credit, so 30 in total, against 50 of new goods: the balance must
            // be 20, so the direction is CUSTOMER_PAYS and final_amount_due is 20 plus the
            // rounding adjustment. A balance of -30 needs STORE_REFUNDS, zero rounding and a final
            // amount of 30. Plain returns need zero new goods. Merchandise credit may be negative
            // only for an exchange without receipt that has no original sale or receipt.
            x.ToTable("return_transactions", t => t.HasCheckConstraint("ck_return_arithmetic", "(return_merchandise_credit >= 0 OR (type = 'EXCHANGE_WITHOUT_RECEIPT' AND original_sale_id IS NULL AND original_receipt_id IS NULL)) AND return_drs_credit >= 0 AND total_return_credit=return_merchandise_credit+return_drs_credit AND new_goods_total=new_merchandise_payable+new_drs_total AND final_amount_due >= 0 AND ((settlement_direction='CUSTOMER_PAYS' AND exchange_calculated_balance > 0 AND final_amount_due=exchange_calculated_balance+rounding_adjustment) OR (settlement_direction='STORE_REFUNDS' AND exchange_calculated_balance < 0 AND rounding_adjustment=0 AND final_amount_due=-exchange_calculated_balance) OR (settlement_direction IS NULL AND final_amount_due=0)) AND ((type IN ('EXCHANGE_WITH_RECEIPT','EXCHANGE_WITHOUT_RECEIPT') AND exchange_calculated_balance=new_goods_total-total_return_credit) OR (type IN ('RETURN_WITH_RECEIPT','RETURN_WITHOUT_RECEIPT') AND new_goods_total=0 AND (exchange_calculated_balance=-total_return_credit OR (exchange_calculated_balance=0 AND settlement_direction IS NULL)))) AND return_drs_credit >= 0 AND new_drs_total >= 0"));
            // (TenantId, Id) is the principal key that every child table references.
            x.HasAlternateKey(y => new { y.TenantId, y.Id });
            // A second transaction with the same OperationId in one tenant is rejected by the
            // unique index.
            x.HasIndex(y => new { y.TenantId, y.OperationId }).IsUnique();
            x.HasIndex(y => new { y.TenantId, y.StoreId, y.Reference }).IsUnique();
            x.HasIndex(y => new { y.TenantId, y.StoreId, y.OccurredAt });
            x.HasIndex(y => new { y.TenantId, y.OriginalSaleId });
            x.HasIndex(y => new { y.TenantId, y.OriginalReceiptId });
            x.HasOne<Sale>().WithMany().HasForeignKey(y => new { y.TenantId, y.OriginalSaleId }).HasPrincipalKey(s => new { s.TenantId, s.Id }).OnDelete(DeleteBehavior.Restrict);
            // StoreId is part of the key, so the original receipt must come from the same store as
            // the return.
            x.HasOne<Receipt>().WithMany().HasForeignKey(y => new { y.TenantId, y.StoreId, y.OriginalReceiptId }).HasPrincipalKey(r => new { r.TenantId, r.StoreId, r.Id }).OnDelete(DeleteBehavior.Restrict);
            // The exchange cart must also belong to the return's store.
            x.HasOne<Cart>().WithMany().HasForeignKey(y => new { y.TenantId, y.StoreId, y.ExchangeCartId }).HasPrincipalKey(c => new { c.TenantId, c.StoreId, c.Id }).OnDelete(DeleteBehavior.Restrict);
            x.Property(y => y.Currency).HasMaxLength(3);
            // The enum is stored as text, and the check constraint compares it with
            // 'CUSTOMER_PAYS' and 'STORE_REFUNDS', so the stored names must equal those strings or
            // inserts carrying a direction fail.
            x.Property(y => y.SettlementDirection).HasConversion<string>().HasMaxLength(40);
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnLine>(x =>
        {
            // DRS credit must equal quantity times the fee snapshot: a drs_quantity of 2 at 0.50
            // gives 1.00. A negative base value is allowed only with no original sale line, and
            // the credit must then equal that value.
            x.ToTable("return_lines", t => t.HasCheckConstraint("ck_return_line", "quantity > 0 AND ((original_base_merchandise_value >= 0 AND merchandise_credit >= 0) OR (original_base_merchandise_value < 0 AND merchandise_credit = original_base_merchandise_value AND original_sale_line_id IS NULL)) AND drs_quantity >= 0 AND drs_fee_snapshot >= 0 AND drs_credit=drs_quantity*drs_fee_snapshot")); x.HasAlternateKey(y => new { y.TenantId, y.ReturnTransactionId, y.Id });
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<SaleLine>().WithMany().HasForeignKey(y => y.OriginalSaleLineId).OnDelete(DeleteBehavior.Restrict);
            // A line references two products: the one originally sold and the current operational
            // one. Both must be in the same tenant.
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(y => new { y.TenantId, y.OriginalSoldProductId }).HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(y => new { y.TenantId, y.CurrentOperationalProductId }).HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.OriginalSaleLineId });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnPortionAllocation>(x =>
        {
            // Both quantity and credit must be at least zero, and quantity must be above zero.
            x.ToTable("return_portion_allocations", t => t.HasCheckConstraint("ck_return_portion_allocation", "quantity > 0 AND merchandise_credit >= 0"));
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            // Keying on ReturnTransactionId as well means the referenced line must belong to the
            // same transaction as the allocation.
            x.HasOne<ReturnLine>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId, y.ReturnLineId }).HasPrincipalKey(l => new { l.TenantId, l.ReturnTransactionId, l.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<SalePricingPortion>().WithMany().HasForeignKey(y => y.OriginalSalePricingPortionId).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.OriginalSalePricingPortionId });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnDrsAllocation>(x =>
        {
            // This repeats the DRS rule at allocation level: 3 units at a 0.25 fee need a credit
            // of 0.75.
            x.ToTable("return_drs_allocations", t => t.HasCheckConstraint("ck_return_drs_allocation", "quantity > 0 AND fee_snapshot >= 0 AND credit=quantity*fee_snapshot"));
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<ReturnLine>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId, y.ReturnLineId }).HasPrincipalKey(l => new { l.TenantId, l.ReturnTransactionId, l.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<SaleLine>().WithMany().HasForeignKey(y => y.OriginalSaleLineId).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.OriginalSaleLineId });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ExchangeNewLine>(x =>
        {
            // A line with a negative base price must have a payable of exactly quantity times
            // price, so 2 × -1.50 gives -3.00.
            x.ToTable("exchange_new_lines", t => t.HasCheckConstraint("ck_exchange_new_line", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND merchandise_payable >= 0) OR (base_unit_price_brutto < 0 AND merchandise_payable = quantity * base_unit_price_brutto)) AND drs_total >= 0")); x.HasAlternateKey(y => new { y.TenantId, y.ReturnTransactionId, y.Id });
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(y => new { y.TenantId, y.ProductId }).HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.ProductId });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ExchangeNewPortion>(x =>
        {
            // A negative-priced portion gets no price change and no cart discount: the applied
            // price equals the base price and cart_discount_total is 0.
            x.ToTable("exchange_new_portions", t => t.HasCheckConstraint("ck_exchange_new_portion", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND merchandise_payable >= 0) OR (base_unit_price_brutto < 0 AND applied_unit_price_brutto = base_unit_price_brutto AND merchandise_payable = quantity * base_unit_price_brutto AND cart_discount_total = 0))"));
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<ExchangeNewLine>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId, y.ExchangeNewLineId }).HasPrincipalKey(l => new { l.TenantId, l.ReturnTransactionId, l.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnSettlement>(x =>
        {
            // The amount must be positive. TRANSFER is accepted only when the customer pays, while
            // CASH and CARD are accepted in either direction.
            x.ToTable("return_settlements", t => { t.HasCheckConstraint("ck_return_settlement", "amount > 0 AND direction IN ('CUSTOMER_PAYS','STORE_REFUNDS')"); t.HasCheckConstraint("ck_return_settlements_method", "method IN ('CASH','CARD') OR (method='TRANSFER' AND direction='CUSTOMER_PAYS')"); });
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            x.Property(y => y.Direction).HasConversion<string>().HasMaxLength(40);
            // The unique index allows at most one settlement per return transaction. The second
            // index orders settlements by time and method within a tenant.
            x.HasIndex(y => new { y.TenantId, y.ReturnTransactionId }).IsUnique(); x.HasIndex(y => new { y.TenantId, y.SettledAt, y.Method });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnApproval>(x =>
        {
            // Approved values cannot be negative, and only the three listed roles may approve.
            x.ToTable("return_approvals", t => t.HasCheckConstraint("ck_return_approval", "approved_unit_value_brutto >= 0 AND approver_role IN ('MANAGER','ADMIN','OWNER')"));
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.OperationId }).IsUnique();
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnDocument>(x =>
        {
            x.ToTable("return_documents");
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            // Each transaction has at most one document, and document references are unique within
            // a store.
            x.HasIndex(y => new { y.TenantId, y.ReturnTransactionId }).IsUnique();
            x.HasIndex(y => new { y.TenantId, y.StoreId, y.DocumentReference }).IsUnique();
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        b.Entity<ReturnMutation>(x =>
        {
            x.ToTable("return_mutations");
            x.HasOne<ReturnTransaction>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReturnTransactionId }).HasPrincipalKey(t => new { t.TenantId, t.Id }).OnDelete(DeleteBehavior.Restrict);
            // OperationId is unique per Kind, so one operation may record several mutations of
            // different kinds but not two of the same kind.
            x.HasIndex(y => new { y.TenantId, y.OperationId, y.Kind }).IsUnique();
            x.HasIndex(y => new { y.TenantId, y.ReturnTransactionId, y.CreatedAt });
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });
        // This sets precision 28, scale 14 for every property whose type is exactly decimal.
        // Nullable decimal properties do not match the type test and keep the provider default.
        // ReturnNumberSequence and ReturnMutation are in neither list.
        foreach (var type in new[] { typeof(ReturnTransaction), typeof(ReturnLine), typeof(ReturnPortionAllocation), typeof(ReturnDrsAllocation), typeof(ExchangeNewLine), typeof(ExchangeNewPortion), typeof(ReturnSettlement), typeof(ReturnApproval), typeof(ReturnDocument) })
            foreach (var property in b.Entity(type).Metadata.GetProperties().Where(x => x.ClrType == typeof(decimal)))
                b.Entity(type).Property(property.Name).HasPrecision(28, 14);
        // The entitlement tables get precision 18, scale 6: 12 integer digits and 6 fractional
        // ones.
        foreach (var type in new[] { typeof(ReturnEntitlement), typeof(ReturnPortionEntitlement) })
            foreach (var property in b.Entity(type).Metadata.GetProperties().Where(x => x.ClrType == typeof(decimal)))
                b.Entity(type).Property(property.Name).HasPrecision(18, 6);
    }
}
