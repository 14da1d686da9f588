/*
 * Commits a prepared return or exchange in a single database transaction, or returns the stored
 * result when the same operation id was already committed. CommitAsync checks for a replay before
 * opening the transaction. It then revalidates the preparation, either against the locked sale and
 * original receipt or against the live exchange cart settlement. After locking inventory balances
 * it checks again for a replay. The header, lines, entitlement consumption, stock and lot
 * movements, settlement, promotion consumption, cart conversion, approvals and the document follow
 * in stages, with a save and a Hit call after each stage. The optional onCommit callback runs
 * inside the same transaction just before it commits.
 */
using System.Data;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class EfReturnService
{
    /// <summary>
    /// The returned result carries the transaction, its document, a flag that is true only when an
    /// earlier commit was found, and the shortages tied to the transaction.
    /// </summary>
    public async Task<ReturnCommitResult> CommitAsync(
        FinalizeReturnCommand command,
        Func<ReturnTransaction, ReturnDocument, CancellationToken, Task>? onCommit,
        CancellationToken ct)
    {
        var p = command.Preparation;
        // Scope is called with the tenant before any query runs.
        Scope(p.TenantId);
        // The operation id is the key for both replay lookups below, so an empty id is rejected
        // before any lookup.
        if (command.OperationId == Guid.Empty) throw new ArgumentException();
        // This first replay check runs outside any transaction and ignores global query filters,
        // so a committed row for this operation id is found regardless of those filters.
        var replay = await db.ReturnTransactions.AsNoTracking().IgnoreQueryFilters().SingleOrDefaultAsync(x => x.OperationId == command.OperationId, ct);
        if (replay is not null)
        {
            // A reused operation id must match the stored header, settlement and dispositions
            // before the stored result is handed back.
            ValidateReplay(replay, p);
            await ValidateSettlementReplay(replay, p, ct);
            await ValidateReplayDispositions(replay.Id, command.Dispositions, ct);
            var receipt = await db.ReturnDocuments.SingleAsync(x => x.ReturnTransactionId == replay.Id, ct);
            var shortages = await db.InventoryShortages.AsNoTracking().Where(x => x.SourceTransactionId == replay.Id).ToListAsync(ct);
            return new(replay, receipt, true, shortages);
        }

        // Read-committed isolation is used. Conflicts with concurrent commits are caught by the
        // Lock calls and version comparisons below. If the method throws before CommitAsync,
        // disposing the transaction rolls it back.
        await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        Sale? sale = null;
        Receipt? originalReceipt = null;
        // For receipt returns, backend is replaced by a server-side recalculation. For no-receipt
        // returns it stays the client preparation, which has just been checked against live
        // settlement figures.
        var backend = p;
        if (p.OriginalSaleId is not null)
        {
            sale = await LockSale(p.OriginalSaleId.Value, ct);
            originalReceipt = await db.Receipts.SingleAsync(x => x.Id == p.OriginalReceiptId, ct);
            await EnsureEntitlements(sale.Id, ct);
            var token = await ReceiptToken(originalReceipt, ct);
            // The recalculation reuses the client's line selections and quantities against the
            // locked sale and its original receipt. Receipt lines always carry a sale line id,
            // hence the null-forgiving access. ValidatePrepared then compares the client figures
            // with this result.
            backend = await CalculateReceipt(new PrepareReceiptReturnCommand(p.TenantId, p.StoreId, p.TerminalId, ReceiptLookupPayload.Create(token), p.Lines.Select(x => new ReturnSelection(x.SaleLineId!.Value, x.Quantity)).ToArray(), p.ExchangeCartId, p.PaymentMethod, p.Reason, p.Actor, p.ActorRole, p.Note), sale, originalReceipt, ct);
            ValidatePrepared(p, backend);
        }
        else
        {
            // The no-receipt path relies on enum ordering: only roles at or above MANAGER that
            // supplied an approved unit value may continue.
            if (p.ActorRole < PlatformRole.MANAGER || p.ApprovedUnitValue is null) throw new UnauthorizedAccessException("Trusted Manager approval required.");
            // Settlement is recomputed from the live cart. A different cart version, balance or
            // final due means the customer saw stale figures, and the RECONFIRM_REQUIRED error
            // sends them back to confirm.
            var (_, _, liveBalance, _, liveFinalDue, liveVersion) = await CalculateSettlement(p.TenantId, p.StoreId, p.TerminalId, p.ExchangeCartId, p.PaymentMethod, p.TotalReturnCredit(), true, ct);
            if (liveVersion != p.ExpectedCartVersion || liveBalance != p.CalculatedBalance || liveFinalDue != p.FinalDue)
                throw new DbUpdateConcurrencyException("RECONFIRM_REQUIRED");
        }

        // Each decision pairs a backend line with the disposition chosen for it.
        var decisions = ValidateDispositions(backend, command.Dispositions);
        var productIds = decisions.Select(x => x.Line.OperationalProductId).ToList();
        // Products in active exchange cart lines join the returned products because the new goods
        // also leave stock in this commit.
        if (p.ExchangeCartId is { } cartId) productIds.AddRange(await db.CartLines.Where(x => x.CartId == cartId && x.Status == RecordStatus.ACTIVE).Select(x => x.ProductId).ToListAsync(ct));
        var modes = await new EfInventoryPolicyResolver(db).ResolveAsync(p.TenantId, p.StoreId, productIds, ct);
        var lotModes = await new EfLotPolicyResolver(db).ResolveAsync(p.TenantId, p.StoreId, productIds, ct);
        // Only tracked products are locked; the lookup into modes assumes the resolver returned an
        // entry for every id.
        var lockedIds = productIds.Distinct().Where(id => modes[id].Mode != InventoryTrackingMode.NOT_TRACKED).ToArray();
        // lots maps each locked product id to its balance. Untracked products get no entry, which
        // is why the restock loop checks ContainsKey.
        var lots = await InventoryCoordinator.LockAsync(db, p.StoreId, lockedIds, ct);
        // A concurrent commit of the same operation id can finish while this call waits on the
        // locks above. This second check catches it before any write is made.
        var replayBeforeWork = await db.ReturnTransactions.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == command.OperationId, ct);
        if (replayBeforeWork is not null)
        {
            ValidateReplay(replayBeforeWork, p); await ValidateSettlementReplay(replayBeforeWork, p, ct); await ValidateReplayDispositions(replayBeforeWork.Id, command.Dispositions, ct);
            // Nothing has been written yet, so committing only ends the transaction and releases
            // the locks before the stored result is returned.
            await transaction.CommitAsync(ct);
            var receipt = await db.ReturnDocuments.SingleAsync(x => x.ReturnTransactionId == replayBeforeWork.Id, ct);
            var shortages = await db.InventoryShortages.AsNoTracking().Where(x => x.SourceTransactionId == replayBeforeWork.Id).ToListAsync(ct);
            return new(replayBeforeWork, receipt, true, shortages);
        }

        // The prefix becomes the transaction reference and, with a "D-" in front, the document
        // number.
        var prefix = await NextReference(p.TenantId, p.StoreId, ct);
        var store = await db.Stores.SingleAsync(x => x.Id == p.StoreId, ct);
        // A zero final amount means no money moves; otherwise the sign of the calculated balance
        // decides the direction: a positive balance is paid by the customer, a negative one refunded.
        ReturnSettlementState settlementState = backend.FinalDue == 0 ? ReturnSettlementState.NO_PAYMENT_REQUIRED : ReturnSettlementState.COMPLETED;
        ReturnSettlementDirection? direction = backend.FinalDue == 0 ? null : p.CalculatedBalance > 0 ? ReturnSettlementDirection.CUSTOMER_PAYS : ReturnSettlementDirection.STORE_REFUNDS;
        var result = new ReturnTransaction(p.TenantId, p.StoreId, p.TerminalId, p.OriginalSaleId, p.OriginalReceiptId, p.ExchangeCartId, p.Type, prefix, command.OperationId, clock.UtcNow, store.Timezone, p.Currency, p.Actor, p.ActorRole, p.Reason, p.Note, p.ReturnMerchandiseCredit, p.ReturnDrsCredit, p.NewMerchandise, p.NewDrs, p.CalculatedBalance, p.RoundingAdjustment, p.FinalDue, settlementState, direction, null, false);
        db.Add(result); db.Add(new ReturnMutation(result, command.OperationId, ReturnMutationKind.RETURN_COMMITTED, p.Actor, "Immutable Return/Exchange committed"));
        // The header is saved before the lines, allocations and mutations that reference it are
        // added.
        await db.SaveChangesAsync(ct); await Hit(ReturnFailurePoint.AFTER_HEADER, ct);

        var allocations = new List<ReturnDispositionAllocation>();
        foreach (var line in backend.Lines)
        {
            var returnLine = new ReturnLine(result, line.SaleLineId, line.OriginalProductId, line.OperationalProductId, line.Display, line.Barcode, line.Quantity, line.BaseValue, line.MerchandiseCredit, line.DrsQuantity, line.DrsFee, p.Reason, false);
            db.Add(returnLine);
            // Single requires exactly one decision per operational product. Two backend lines
            // sharing an operational product, or a line with no decision, throw here.
            var drs = decisions.Single(x => x.Line.OperationalProductId == line.OperationalProductId).Disposition;
            // A line may be split into a resellable part and a non-sellable part. A zero quantity
            // creates no allocation row.
            if (drs.ResellableQuantity > 0)
            {
                var allocation = new ReturnDispositionAllocation(result, returnLine, InventoryDisposition.RESELLABLE, drs.ResellableQuantity, drs.Actor, drs.Evidence);
                allocations.Add(allocation); db.Add(allocation);
            }
            if (drs.NonSellableQuantity > 0)
            {
                var allocation = new ReturnDispositionAllocation(result, returnLine, InventoryDisposition.NON_SELLABLE, drs.NonSellableQuantity, drs.Actor, drs.Evidence);
                allocations.Add(allocation); db.Add(allocation);
            }
            if (line.SaleLineId is not null)
            {
                var entitlement = await LockEntitlement(line.SaleLineId.Value, ct);
                // The entitlement version must still equal the one captured during preparation.
                // Any change means another return has consumed quantity from this sale line in the
                // meantime.
                if (entitlement.Version != line.EntitlementVersion) throw new DbUpdateConcurrencyException("RETURN_QUANTITY_NO_LONGER_AVAILABLE");
                entitlement.Consume(line.Quantity, line.DrsQuantity);
                // Every portion entitlement is locked and version-checked the same way before its
                // quantity is consumed. Each consumed portion is recorded with the credit it
                // contributed.
                foreach (var portion in line.Portions!)
                {
                    var portionEntitlement = await LockPortionEntitlement(portion.SalePricingPortionId, ct);
                    if (portionEntitlement.Version != portion.EntitlementVersion) throw new DbUpdateConcurrencyException("RETURN_PORTION_NO_LONGER_AVAILABLE");
                    portionEntitlement.Consume(portion.Quantity);
                    var salePortion = await db.SalePricingPortions.SingleAsync(x => x.Id == portion.SalePricingPortionId, ct);
                    db.Add(new ReturnPortionAllocation(result, returnLine, salePortion, portion.Quantity, portion.Credit));
                }
                // A DRS allocation is written only when the line returns a positive DRS quantity.
                if (line.DrsQuantity > 0) db.Add(new ReturnDrsAllocation(result, returnLine, line.SaleLineId.Value, line.DrsQuantity, line.DrsFee));
            }
        }
        db.Add(new ReturnMutation(result, Child(command.OperationId, result.Id), ReturnMutationKind.ENTITLEMENT_CONSUMED, p.Actor, "Return quantity and original pricing portions consumed"));
        await db.SaveChangesAsync(ct); await Hit(ReturnFailurePoint.AFTER_ENTITLEMENT, ct);
        // ApplyAsync returns the reservation and promotion pairs that are consumed after payment.
        var promotionModes = await ApplyAsync(backend, result, ct);
        var localConsumed = TimeZoneInfo.ConvertTime(clock.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(store.Timezone));
        // Lot dates use the store's local calendar day. For example, 23:30 UTC in a store at UTC+2
        // is 01:30 local time, which falls on the next day.
        var lotOccurredOn = DateOnly.FromDateTime(localConsumed.Date);
        var lotMoved = false;
        // Only resellable quantities of tracked products go back into stock. Ordering by product and then Id keeps the
        // write order deterministic across concurrent commits.
        foreach (var allocation in allocations.Where(x => x.Disposition == InventoryDisposition.RESELLABLE && lots.ContainsKey(x.OperationalProductId)).OrderBy(x => x.OperationalProductId).ThenBy(x => x.Id))
        {
            var balance = lots[allocation.OperationalProductId];
            // Plain returns, with or without a receipt, book RETURN_IN. Exchange types book
            // EXCHANGE_RETURN_IN.
            db.Add(InventoryCoordinator.Apply(balance, result.Type is ReturnTransactionType.RETURN_WITH_RECEIPT or ReturnTransactionType.RETURN_WITHOUT_RECEIPT ? InventoryMovementType.RETURN_IN : InventoryMovementType.EXCHANGE_RETURN_IN, InventoryDirection.IN, allocation.Quantity, InventoryOrigin.ONLINE_POS, InventorySourceType.RETURN_LINE, allocation.Id, result.Id, command.OperationId, result.Reference, allocation.Actor, result.OccurredAt, allocation.OriginalProductId, p.TerminalId, allocation.Evidence));
            // The return line was added earlier in this context, so it is read from the change
            // tracker rather than queried.
            var returnLine = db.ChangeTracker.Entries<ReturnLine>().Single(x => x.Entity.Id == allocation.ReturnLineId).Entity;
            // Only receipt-linked lines can restore the lots they were sold from. Without a sale
            // line, stock still comes back unless the product's lot policy is REQUIRED, in which
            // case the commit fails.
            if (returnLine.OriginalSaleLineId is not null)
                lotMoved |= await LotCoordinator.RestoreReturnAsync(db, p.TenantId, p.StoreId, allocation.OperationalProductId, returnLine.OriginalSaleLineId.Value, returnLine.Id, allocation.Quantity, lotModes[allocation.OperationalProductId], lots[allocation.OperationalProductId], command.OperationId, allocation.Actor, result.OccurredAt, lotOccurredOn, result.Type is ReturnTransactionType.RETURN_WITH_RECEIPT or ReturnTransactionType.RETURN_WITHOUT_RECEIPT ? LotEffectType.RETURN_IN : LotEffectType.EXCHANGE_RETURN_IN, ct);
            else if (lotModes[allocation.OperationalProductId].TrackingMode == LotTrackingMode.REQUIRED) throw new InvalidOperationException("RECEIPT_LOT_PROVENANCE_REQUIRED");
        }
        var newShortages = new List<InventoryShortage>();
        // The exchange goods are the ExchangeNewLine rows that ApplyAsync has just added to
        // the change tracker; they are not yet saved.
        var soldLines = db.ChangeTracker.Entries<ExchangeNewLine>().Where(x => x.State == EntityState.Added).Select(x => x.Entity).OrderBy(x => x.ProductId).ThenBy(x => x.Id).ToArray();
        foreach (var line in soldLines)
        {
            if (modes[line.ProductId].Mode == InventoryTrackingMode.NOT_TRACKED) continue;
            var balance = lots[line.ProductId];
            var before = balance.Quantity;
            // consumable is the part of the sale covered by non-negative stock on hand. With 3 in
            // stock and 5 sold, it is 3 and the shortage is 2. With -1 in stock, it is 0 and the
            // shortage is 5.
            var consumable = Math.Min(line.Quantity, Math.Max(before, 0));
            // The full sold quantity is applied to the balance even when stock does not cover it.
            // The uncovered part is recorded as a shortage below.
            db.Add(InventoryCoordinator.ApplyPhysicalPosSale(balance, InventoryMovementType.SALE_OUT, line.Quantity, InventoryOrigin.ONLINE_POS, InventorySourceType.SALE_LINE, line.Id, result.Id, command.OperationId, result.Reference, p.Actor, result.OccurredAt, line.ProductId, p.TerminalId, $"CartLine:{line.CartLineId}"));
            // allowPhysicalPosShortfall lets lot allocation cover less than the sold quantity
            // instead of failing the sale.
            var lotAllocations = await LotCoordinator.AllocateOutAsync(db, p.TenantId, p.StoreId, line.ProductId, line.Quantity, lotModes[line.ProductId], balance, LotEffectType.SALE_OUT, LotEffectSourceType.SALE_LINE, line.Id, line.Id, command.OperationId, p.Actor, result.OccurredAt, lotOccurredOn, ct, allowPhysicalPosShortfall: true);
            lotMoved |= lotAllocations.Count > 0;
            var shortage = line.Quantity - consumable;
            if (shortage > 0)
            {
                // The shortage records the balance quantity before and after this sale.
                var stockShortage = new InventoryShortage(balance, InventorySourceType.SALE_LINE, line.Id, result.Id, command.OperationId, line.Quantity, line.Quantity, shortage, result.Reference, p.Actor, result.OccurredAt, before, balance.Quantity);
                newShortages.Add(stockShortage); db.Add(stockShortage);
            }
        }
        // Write authorization is requested only for the kinds of rows this commit touched, and
        // before the save that writes them.
        if (lockedIds.Length != 0) await InventoryCoordinator.AuthorizeWrite(db, ct);
        if (lotMoved) await LotCoordinator.AuthorizeWrite(db, ct);
        await db.SaveChangesAsync(ct); await Hit(ReturnFailurePoint.AFTER_INVENTORY, ct);
        if (lotMoved) await Hit(ReturnFailurePoint.AFTER_LOT_EFFECT, ct);
        // Only a positive amount due creates a settlement. A zero amount was marked
        // NO_PAYMENT_REQUIRED when the header was built.
        if (result.FinalAmountDue > 0)
        {
            if (p.PaymentMethod is null || result.SettlementDirection is null) throw new InvalidOperationException("Payment/refund method required.");
            var payment = new ReturnSettlement(result, result.SettlementDirection.Value, p.PaymentMethod.Value, result.FinalAmountDue, clock.UtcNow);
            // The settlement mutation is keyed from the operation id and a freshly generated id,
            // not from a stored one.
            db.AddRange(payment, new ReturnMutation(result, Child(command.OperationId, Guid.CreateVersion7()), ReturnMutationKind.SETTLEMENT_RECORDED, p.Actor, $"{result.SettlementDirection}:{p.PaymentMethod}:{result.FinalAmountDue}:{p.Currency}"));
            if (p.PaymentMethod == PaymentMethod.CASH)
            {
                // A cash settlement is tied to the terminal's active cash session through a
                // settlement effect row.
                var session = await CashSessionSettlementCoordinator.RequireActiveAsync(db, p.StoreId, p.TerminalId, ct);
                db.Add(new CashSessionSettlementEffect(session, payment, p.StoreId, p.TerminalId, p.Actor));
            }
            await db.SaveChangesAsync(ct); await Hit(ReturnFailurePoint.AFTER_PAYMENT, ct);
        }
        foreach (var (reservation, promotion) in promotionModes)
        {
            // Both quantities are read before Consume changes them, so the mutation can record the
            // consumed amount and the available quantity before and after.
            var consumedQuantity = reservation.ActiveQuantity;
            var availableBefore = promotion.AvailableQuantity;
            reservation.Consume();
            promotion.Consume(consumedQuantity);
            db.Add(new PromotionMutation(promotion, Child(command.OperationId, reservation.Id), PromotionMutationKind.CONSUME, reservation.Id, p.ExchangeCartId, p.Actor, consumedQuantity, availableBefore, promotion.AvailableQuantity, $"Consumed atomically by Return/Exchange {result.Id}"));
        }
        await db.SaveChangesAsync(ct); await Hit(ReturnFailurePoint.AFTER_PROMOTION_CONSUME, ct);
        // Only exchanges carry a cart. Converting it records that its goods were sold through this
        // commit.
        if (p.ExchangeCartId is not null)
        {
            var cart = await db.Carts.SingleAsync(x => x.Id == p.ExchangeCartId, ct);
            cart.Convert();
            db.Add(new CartMutation(cart, Child(command.OperationId, cart.Id), CartMutationKind.CONVERTED, null, $"ReturnExchange:{result.Id}"));
        }
        if (p.OriginalSaleId is null)
        {
            foreach (var line in p.Lines)
            {
                // The approved unit value is merchandise credit divided by quantity. For example,
                // 12.00 credit over 3 units records 4.00.
                db.Add(new ReturnApproval(result, p.Actor, p.ActorRole, ReturnApprovalType.NO_RECEIPT_VALUE, line.MerchandiseCredit / line.Quantity, line.DrsQuantity > 0, Child(command.OperationId, line.OriginalProductId), $"Product={line.OriginalProductId:D}; DRS={line.DrsQuantity * line.DrsFee}"));
            }
            db.Add(new ReturnMutation(result, Child(command.OperationId, Guid.CreateVersion7()), ReturnMutationKind.APPROVED, p.Actor, "Trusted no-receipt Manager approval"));
        }
        // For no-receipt transactions originalReceipt is null, so the document carries no original
        // receipt number.
        var document = new ReturnDocument(result, "D-" + prefix, originalReceipt?.ReceiptNumber);
        db.AddRange(document, new ReturnMutation(result, Child(command.OperationId, document.Id), ReturnMutationKind.DOCUMENT_CREATED, p.Actor, "Return/Exchange document materialized"));
        await db.SaveChangesAsync(ct); await Hit(ReturnFailurePoint.AFTER_DOCUMENT, ct);
        // The callback shares the open transaction. Its changes are saved before commit, and any
        // exception from it leaves the whole commit rolled back.
        if (onCommit is not null) { await onCommit(result, document, ct); await db.SaveChangesAsync(ct); }
        await transaction.CommitAsync(ct);
        // Only shortages created by this commit are returned, and the replay flag is false.
        return new(result, document, false, newShortages);
    }
}
