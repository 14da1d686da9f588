/*
 * Ingests webshop order webhooks, moves web orders through their lifecycle, and reports sellable
 * stock for a channel's fulfilment store, all through one EF Core context scoped to a tenant.
 * ReceiveAsync de-duplicates deliveries by payload hash, checks each line against local mappings,
 * prices, VAT and DRS fees, and reserves stock under row locks. TransitionAsync replays or applies
 * a state change keyed by operation id and, on completion, turns active reservations into outbound
 * inventory movements. AvailabilityAsync subtracts active reservations from balances. Every public
 * method first checks the tenant, and conflicts are saved and committed before the matching
 * exception is thrown so they survive the failure.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfWebOrderService(FoundationDbContext db, IClock clock) : IWebOrderService
{
    /// <summary>
    /// Runs in one serializable transaction. Order of checks: a known delivery id is replayed or
    /// flagged as an idempotency mismatch; a new delivery for a known external order is replayed or
    /// rejected as a post-checkout edit; otherwise a new order is built line by line. Lines with
    /// problems become conflicts rather than failing the whole call.
    /// </summary>
    public async Task<WebOrderResult> ReceiveAsync(ReceiveWebOrderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        if (c.Lines.Count == 0) throw new ArgumentException("Order needs lines.");
        // The hash of the raw UTF-8 payload is the identity compared against both earlier
        // deliveries and the stored order.
        var payloadHash = WooWebhookAuthenticator.Sha256(System.Text.Encoding.UTF8.GetBytes(c.RawPayload));
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);

        var delivery = await db.WebDeliveries.SingleOrDefaultAsync(x => x.ChannelId == c.ChannelId && x.DeliveryId == c.DeliveryId, ct);
        if (delivery is not null)
        {
            if (delivery.PayloadHash != payloadHash)
            {
                // The conflict is committed before the throw, so the caller gets an exception but
                // the mismatch stays recorded.
                db.Add(new WebConflict(c.TenantId, c.ChannelId, WebConflictKind.IDEMPOTENCY_MISMATCH, c.DeliveryId, "Delivery ID was reused with a different payload.", Guid.CreateVersion7()));
                await db.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
            }
            var replayed = await db.WebOrders.SingleAsync(x => x.Id == delivery.OrderId, ct);
            delivery.Replay(replayed.Id);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return await Result(replayed, true, ct);
        }

        // Single throws if the channel is missing or not ACTIVE, so new deliveries are only
        // accepted for active channels.
        var channel = await db.CommerceChannels.SingleAsync(x => x.Id == c.ChannelId && x.State == CommerceChannelState.ACTIVE, ct);
        var existingOrder = await db.WebOrders.SingleOrDefaultAsync(x => x.ChannelId == c.ChannelId && x.ExternalOrderId == c.ExternalOrderId, ct);
        if (existingOrder is not null)
        {
            // A new delivery id for an order already received: an identical payload is a replay,
            // while a differing one is rejected and keyed by the external order id for review.
            delivery = new WebDelivery(channel, c.DeliveryId, c.Source, payloadHash, clock.UtcNow);
            if (existingOrder.PayloadHash != payloadHash)
            {
                delivery.Reject();
                db.AddRange(delivery, new WebConflict(c.TenantId, c.ChannelId, WebConflictKind.POST_CHECKOUT_EDIT, c.ExternalOrderId, "Material Woo order change requires explicit review.", Guid.CreateVersion7()));
                await db.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                throw new InvalidOperationException("POST_CHECKOUT_EDIT_REQUIRES_REVIEW");
            }
            delivery.Replay(existingOrder.Id);
            db.Add(delivery);
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            return await Result(existingOrder, true, ct);
        }

        delivery = new WebDelivery(channel, c.DeliveryId, c.Source, payloadHash, clock.UtcNow);
        // The payment classification is derived once from the method and whether the payment
        // evidence is trusted.
        var order = new WebOrder(channel, c.ExternalOrderId, c.ExternalNumber, c.Currency, WebOrderLifecycle.ClassifyPayment(c.PaymentMethod, c.PaymentEvidenceTrusted), payloadHash, c.CustomerReference, c.DeliverySnapshot, c.PaymentReference, c.OccurredAt);
        db.AddRange(delivery, order);
        // Only active mappings count, matched by exact ordinal SKU. If two active mappings share a
        // SKU, ToDictionaryAsync throws.
        var mappings = await db.CommerceProductMappings
            .Where(x => x.ChannelId == c.ChannelId && x.State == CommerceMappingState.ACTIVE)
            .ToDictionaryAsync(x => x.Sku, StringComparer.Ordinal, ct);
        var balances = new Dictionary<Guid, InventoryBalance>();
        // The product ids are distinct and sorted, so concurrent orders take the FOR UPDATE row
        // locks in the same sequence. Products without a balance row get no entry and later fall
        // into the shortage branch.
        var lockedProducts = c.Lines
            .Select(x => mappings.GetValueOrDefault(x.Sku)?.ProductId)
            .Where(x => x.HasValue)
            .Select(x => x.Value)
            .Distinct()
            .OrderBy(x => x);
        foreach (var productId in lockedProducts)
        {
            var locked = await db.InventoryBalances.FromSqlInterpolated($"SELECT * FROM jallavan.inventory_balances WHERE store_id={channel.FulfilmentStoreId} AND product_id={productId} FOR UPDATE").SingleOrDefaultAsync(ct);
            if (locked is not null) balances.Add(productId, locked);
        }
        var conflicts = 0;
        var reservations = 0;
        foreach (var input in c.Lines)
        {
            mappings.TryGetValue(input.Sku, out var mapping);
            // The line is stored even when unmapped, with a null product id, so the order keeps
            // every incoming line.
            var line = new WebOrderLine(order, input.ExternalLineId, mapping?.ProductId, input.Sku, input.Name, input.Quantity, input.PackageQuantity, input.UnitPriceBrutto, input.VatRate, input.DrsUnitFee, input.DrsQuantity, input.LineTotalBrutto, input.RawSnapshot);
            db.Add(line);
            if (mapping is null)
            {
                db.Add(new WebConflict(c.TenantId, c.ChannelId, WebConflictKind.MAPPING_CARDINALITY, $"{c.ExternalOrderId}:{input.ExternalLineId}", "No unique active Product mapping for exact SKU/EAN.", Guid.CreateVersion7()));
                conflicts++;
                continue;
            }
            var product = await db.Products.SingleAsync(x => x.Id == mapping.ProductId, ct);
            // The barcode whose value equals the SKU supplies the pack multiplier. For example, 2
            // packs of a multiplier-6 barcode give a quantity of 12 units.
            var barcode = await db.Barcodes.SingleAsync(x => x.ProductId == mapping.ProductId && x.Value == input.Sku && x.Status == RecordStatus.ACTIVE, ct);
            var quantity = input.Quantity * barcode.Multiplier;
            // An active promotion valid at the order time replaces the base price.
            var promotion = await db.Promotions.Where(x => x.StoreId == channel.FulfilmentStoreId && x.ProductId == product.Id && x.Status == PromotionStatus.ACTIVE && x.ValidFrom <= c.OccurredAt && x.ValidUntil > c.OccurredAt).Select(x => (decimal?)x.PromoPriceBrutto).SingleOrDefaultAsync(ct);
            // The expected unit price is per pack: a price of 1.00 with multiplier 6 expects 6.00.
            var price = promotion ?? product.BaseSellingPriceBrutto;
            var expected = price * barcode.Multiplier;
            var expectedFee = product.DrsState == DrsState.ON
                ? await db.DrsConfigurations.Where(x => x.Id == product.DrsConfigurationId && x.ValidFrom <= c.OccurredAt && (x.ValidUntil == null || x.ValidUntil > c.OccurredAt)).Select(x => (decimal?)x.FeeAmount).SingleOrDefaultAsync(ct) ?? -1m
                : 0m;
            var expectedVatRate = product.TaxClassId is Guid taxClass
                ? await db.TaxRates.Where(x => x.TaxClassId == taxClass && x.ValidFrom <= c.OccurredAt && (x.ValidUntil == null || x.ValidUntil > c.OccurredAt)).Select(x => (decimal?)x.Rate).SingleOrDefaultAsync(ct) ?? -1m
                : 0m;
            // The incoming snapshot must match exactly on pack size, unit price, fee, VAT, DRS
            // quantity and line total. For example, 2 packs at 6.00 with a fee of 0.25 on 12 DRS
            // units must total 12.00 + 3.00 = 15.00.
            if (input.PackageQuantity != barcode.Multiplier || input.UnitPriceBrutto != expected || input.DrsUnitFee != expectedFee || input.VatRate != expectedVatRate || input.DrsQuantity != (product.DrsState == DrsState.ON ? quantity : 0m) || input.LineTotalBrutto != input.UnitPriceBrutto * input.Quantity + input.DrsUnitFee * input.DrsQuantity)
            {
                db.Add(new WebConflict(c.TenantId, c.ChannelId, WebConflictKind.PRICE_AUTHORITY, $"{c.ExternalOrderId}:{input.ExternalLineId}", "Woo monetary/package snapshot differs from authoritative JALLAVAN price/VAT/DRS projection.", Guid.CreateVersion7()));
                conflicts++;
                continue;
            }
            balances.TryGetValue(mapping.ProductId, out var balance);
            // Stock available to this line is the locked balance minus all active web reservations
            // for the store and product. Reservations added earlier in this loop are not saved
            // yet, so they are added from the context's local set of this order.
            var reserved = (await db.WebInventoryReservations.Where(x => x.StoreId == channel.FulfilmentStoreId && x.ProductId == mapping.ProductId && x.State == WebReservationState.ACTIVE).SumAsync(x => (decimal?)x.Quantity, ct) ?? 0)
                + db.WebInventoryReservations.Local.Where(x => x.OrderId == order.Id && x.ProductId == mapping.ProductId).Sum(x => x.Quantity);
            // A missing balance row counts as a shortage, and the message then reports 0 as
            // available.
            if (balance is null || balance.Quantity - reserved < quantity)
            {
                db.Add(new WebConflict(c.TenantId, c.ChannelId, WebConflictKind.INVENTORY_SHORTAGE, $"{c.ExternalOrderId}:{input.ExternalLineId}", $"Requested {quantity}; available {balance?.Quantity - reserved ?? 0}.", Guid.CreateVersion7()));
                conflicts++;
                continue;
            }
            // A reservation is created only after the mapping, price and stock checks all pass.
            db.Add(new WebInventoryReservation(order, line, channel.FulfilmentStoreId, mapping.ProductId, quantity, Guid.CreateVersion7()));
            reservations++;
        }
        // Reservations for valid lines are saved even when another line conflicts; the order state
        // alone records that a conflict exists.
        if (conflicts > 0) order.MarkConflict(); else order.Accept();
        // Linking the delivery to the order lets a later identical delivery replay it.
        delivery.Apply(order.Id);
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new WebOrderResult(order.Id, order.State, false, reservations, conflicts);
    }

    /// <summary>
    /// Idempotent on OperationId. A known operation with the same order, target state and
    /// fingerprint returns the current order without opening a transaction. Otherwise the order row
    /// is locked and checked for store ownership, expected version, allowed path and forward
    /// direction before the change is applied and recorded.
    /// </summary>
    public async Task<WebOrderResult> TransitionAsync(TransitionWebOrderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        // The fingerprint covers actor, store and expected version too, so reusing an operation id
        // with any of these changed is treated as a mismatch.
        var fingerprint = WooWebhookAuthenticator.Sha256(System.Text.Encoding.UTF8.GetBytes($"{c.OrderId}:{c.TargetState}:{c.Actor}:{c.StoreId}:{c.ExpectedVersion}"));
        var existingMutation = await db.WebOrderMutations.SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (existingMutation is not null)
        {
            if (existingMutation.OrderId != c.OrderId || existingMutation.Kind != c.TargetState.ToString() || existingMutation.Fingerprint != fingerprint)
                throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
            var replayed = await db.WebOrders.SingleAsync(x => x.Id == c.OrderId, ct);
            // Replays still enforce store scoping, so a store cannot read another store's order
            // through a reused operation id.
            if (c.StoreId.HasValue && replayed.StoreId != c.StoreId.Value) throw new UnauthorizedAccessException();
            return await Result(replayed, true, ct);
        }
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var order = await db.WebOrders.FromSqlInterpolated($"SELECT * FROM jallavan.web_orders WHERE id={c.OrderId} FOR UPDATE").SingleOrDefaultAsync(ct)
            ?? throw new KeyNotFoundException("WEB_ORDER_NOT_FOUND");
        if (c.StoreId.HasValue && order.StoreId != c.StoreId.Value) throw new UnauthorizedAccessException();
        if (c.ExpectedVersion.HasValue && order.Version != c.ExpectedVersion.Value) throw new InvalidOperationException("WEB_ORDER_VERSION_CONFLICT");
        if (c.EnforceOperationalPath && !WebOrderLifecycle.AllowedTransitions(order.State).Contains(c.TargetState))
            throw new InvalidOperationException("UNSUPPORTED_ORDER_TRANSITION");
        var reservations = await db.WebInventoryReservations.Where(x => x.OrderId == order.Id).ToListAsync(ct);
        // Backward moves are stored as a STATUS_REGRESSION conflict keyed by the external order
        // id, committed, and then thrown.
        if (!WebOrderLifecycle.IsForward(order.State, c.TargetState))
        {
            db.Add(new WebConflict(c.TenantId, order.ChannelId, WebConflictKind.STATUS_REGRESSION, order.ExternalOrderId, $"Blocked {order.State} -> {c.TargetState}.", c.OperationId));
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            throw new InvalidOperationException("ORDER_STATUS_REGRESSION");
        }
        if (c.TargetState == WebOrderState.CANCELLED)
        {
            order.Cancel();
            // Cancelling calls Release on every reservation loaded for the order, whatever its
            // state.
            foreach (var reservation in reservations) reservation.Release(c.OccurredAt);
        }
        else if (c.TargetState == WebOrderState.COMPLETED)
        {
            // Completion is allowed only from ACCEPTED, PICKING or READY.
            if (order.State is not (WebOrderState.ACCEPTED or WebOrderState.PICKING or WebOrderState.READY))
                throw new InvalidOperationException("ORDER_NOT_FULFILLABLE");
            var active = reservations.Where(x => x.State == WebReservationState.ACTIVE).ToArray();
            // Balances are locked only for products with active reservations, and the dictionary
            // lookup below relies on each of them being returned.
            var balances = await InventoryCoordinator.LockAsync(
                db,
                order.StoreId,
                active.Select(x => x.ProductId),
                ct);
            foreach (var reservation in active)
            {
                var balance = balances[reservation.ProductId];
                var movement = InventoryCoordinator.Apply(
                    balance,
                    InventoryMovementType.WEB_ORDER_FULFILMENT_OUT,
                    InventoryDirection.OUT,
                    reservation.Quantity,
                    InventoryOrigin.WEBSHOP,
                    InventorySourceType.WEB_ORDER_LINE,
                    reservation.OrderLineId,
                    order.Id,
                    c.OperationId,
                    "WEB:" + order.ExternalNumber,
                    c.Actor,
                    c.OccurredAt,
                    reservation.ProductId,
                    null,
                    null);
                // Each consumed reservation produces one outbound movement tied to its order line
                // and this operation id.
                db.Add(movement);
                reservation.Consume(c.OccurredAt);
            }
            order.Complete();
            await InventoryCoordinator.AuthorizeWrite(db, ct);
        }
        else if (c.TargetState == WebOrderState.PICKING) order.BeginPicking();
        else if (c.TargetState == WebOrderState.READY) order.Ready();
        else throw new InvalidOperationException("UNSUPPORTED_ORDER_TRANSITION");
        // This mutation row is what the replay lookup at the top of the method finds on a repeated
        // operation id.
        db.Add(new WebOrderMutation(order, c.OperationId, c.TargetState.ToString(), fingerprint, c.Actor, c.OccurredAt));
        // A status publication is queued in the same transaction, with a hash over order, target
        // state and operation id.
        db.Add(new WebPublication(c.TenantId, order.ChannelId, WebPublicationKind.ORDER_STATUS, order.ExternalOrderId, WooOrderStatusProjection.Payload(c.TargetState, c.OperationId), WooWebhookAuthenticator.Sha256(System.Text.Encoding.UTF8.GetBytes($"{order.Id}:{c.TargetState}:{c.OperationId}")), clock.UtcNow));
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return await Result(order, false, ct);
    }

    /// <summary>
    /// Sellable quantity per product is the balance minus active reservations, floored at zero. For
    /// example, a balance of 5 with 7 reserved reports 0. A product with no balance row reports a
    /// balance of 0.
    /// </summary>
    public async Task<IReadOnlyList<WebAvailability>> AvailabilityAsync(Guid tenantId, Guid channelId, IEnumerable<Guid> productIds, CancellationToken ct = default)
    {
        Scope(tenantId);
        var channel = await db.CommerceChannels.SingleAsync(x => x.Id == channelId, ct);
        // Results come back once per distinct id, in ascending order.
        var ids = productIds.Distinct().OrderBy(x => x).ToArray();
        var balances = await db.InventoryBalances.Where(x => x.StoreId == channel.FulfilmentStoreId && ids.Contains(x.ProductId)).ToDictionaryAsync(x => x.ProductId, x => x.Quantity, ct);
        var reserved = await db.WebInventoryReservations.Where(x => x.StoreId == channel.FulfilmentStoreId && x.State == WebReservationState.ACTIVE && ids.Contains(x.ProductId)).GroupBy(x => x.ProductId).Select(x => new { x.Key, Quantity = x.Sum(y => y.Quantity) }).ToDictionaryAsync(x => x.Key, x => x.Quantity, ct);
        return [.. ids.Select(id => new WebAvailability(id, balances.GetValueOrDefault(id), reserved.GetValueOrDefault(id), Math.Max(balances.GetValueOrDefault(id) - reserved.GetValueOrDefault(id), 0)))];
    }

    /// <summary>
    /// Counts reservations in any state, plus conflicts keyed either by the external order id or by
    /// a line key starting with it and a colon. The colon keeps order 1001 from matching line keys
    /// of order 10011.
    /// </summary>
    private async Task<WebOrderResult> Result(WebOrder order, bool replay, CancellationToken ct)
    {
        return new(order.Id, order.State, replay,
            await db.WebInventoryReservations.CountAsync(x => x.OrderId == order.Id, ct),
            await db.WebConflicts.CountAsync(x => x.ChannelId == order.ChannelId && (x.AggregateKey == order.ExternalOrderId || x.AggregateKey.StartsWith(order.ExternalOrderId + ":")), ct));
    }

    private void Scope(Guid tenant)
    {
        // Rejects an empty tenant id and any tenant other than the one the context is bound to.
        if (tenant == Guid.Empty || db.TenantId != tenant) throw new UnauthorizedAccessException();
    }
}
