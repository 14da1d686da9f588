/*
 * Maps the webshop integration entities to their tables: channels, product mappings, credential
 * references, bootstrap runs, orders with lines and stock reservations, deliveries, order
 * mutations, publications and conflicts. Each foreign key in this method starts with TenantId and
 * targets a (TenantId, Id) alternate key or a wider alternate key on the parent. This means a row
 * can only point at a parent of the same tenant. Each entity also gets a query filter against the
 * context's TenantId, so queries return only the current tenant's rows. ConfigureWebshop only adds
 * configuration to the ModelBuilder it is given.
 */
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureWebshop(ModelBuilder b)
    {
        b.Entity<CommerceChannel>().ToTable("commerce_channels");
        // The (TenantId, Id) alternate key is the principal that children reference, so a foreign
        // key carrying TenantId cannot land on another tenant's channel.
        b.Entity<CommerceChannel>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // Key is unique per tenant only, so two tenants may use the same channel key.
        b.Entity<CommerceChannel>().HasIndex(x => new { x.TenantId, x.Key }).IsUnique();
        // This index leaves out TenantId, so a CreateOperationId may appear only once across all
        // tenants.
        b.Entity<CommerceChannel>().HasIndex(x => x.CreateOperationId).IsUnique();
        // With Restrict, a store cannot be deleted while any channel names it as its fulfilment
        // store.
        b.Entity<CommerceChannel>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.FulfilmentStoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // EF Core puts the original Version in the UPDATE's WHERE clause. If another writer
        // changed the row, SaveChanges throws DbUpdateConcurrencyException.
        b.Entity<CommerceChannel>().Property(x => x.Version).IsConcurrencyToken();
        // TenantId is read from this context instance when each query runs, not fixed when the
        // model is built.
        b.Entity<CommerceChannel>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<CommerceProductMapping>().ToTable("commerce_product_mappings");
        b.Entity<CommerceProductMapping>().HasAlternateKey(x => new { x.TenantId, x.Id });
        b.Entity<CommerceProductMapping>().HasOne<CommerceChannel>().WithMany().HasForeignKey(x => new { x.TenantId, x.ChannelId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CommerceProductMapping>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // These three filtered unique indexes constrain only rows whose state is ACTIVE. A product
        // may have any number of inactive mappings in a channel but only one active one, and the
        // same holds for an external product/variation pair and for a SKU.
        b.Entity<CommerceProductMapping>().HasIndex(x => new { x.TenantId, x.ChannelId, x.ProductId }).IsUnique().HasFilter("state='ACTIVE'").HasDatabaseName("ux_commerce_mapping_product_active");
        b.Entity<CommerceProductMapping>().HasIndex(x => new { x.TenantId, x.ChannelId, x.ExternalProductId, x.ExternalVariationId }).IsUnique().HasFilter("state='ACTIVE'").HasDatabaseName("ux_commerce_mapping_external_active");
        b.Entity<CommerceProductMapping>().HasIndex(x => new { x.TenantId, x.ChannelId, x.Sku }).IsUnique().HasFilter("state='ACTIVE'").HasDatabaseName("ux_commerce_mapping_sku_active");
        // OperationId is unique per tenant, so the database rejects a retried write that reuses an
        // operation id.
        b.Entity<CommerceProductMapping>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<CommerceProductMapping>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<CommerceProductMapping>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<CommerceCredentialReference>().ToTable("commerce_credential_references");
        b.Entity<CommerceCredentialReference>().HasOne<CommerceChannel>().WithMany().HasForeignKey(x => new { x.TenantId, x.ChannelId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // At most one credential reference per channel may be in a state other than REVOKED, while
        // any number of REVOKED rows may remain.
        b.Entity<CommerceCredentialReference>().HasIndex(x => new { x.TenantId, x.ChannelId }).IsUnique().HasFilter("state<>'REVOKED'");
        b.Entity<CommerceCredentialReference>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<CommerceCredentialReference>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<CommerceCredentialReference>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<CommerceBootstrapRun>().ToTable("commerce_bootstrap_runs");
        b.Entity<CommerceBootstrapRun>().HasOne<CommerceChannel>().WithMany().HasForeignKey(x => new { x.TenantId, x.ChannelId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CommerceBootstrapRun>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<CommerceBootstrapRun>().HasIndex(x => new { x.TenantId, x.ChannelId, x.State });
        b.Entity<CommerceBootstrapRun>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<CommerceBootstrapRun>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<WebOrder>().ToTable("web_orders");
        b.Entity<WebOrder>().HasAlternateKey(x => new { x.TenantId, x.Id });
        b.Entity<WebOrder>().HasOne<CommerceChannel>().WithMany().HasForeignKey(x => new { x.TenantId, x.ChannelId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<WebOrder>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The database rejects a second row with the same external order id in a channel.
        // ExternalNumber is only indexed and may repeat.
        b.Entity<WebOrder>().HasIndex(x => new { x.TenantId, x.ChannelId, x.ExternalOrderId }).IsUnique();
        b.Entity<WebOrder>().HasIndex(x => new { x.TenantId, x.ChannelId, x.ExternalNumber });
        b.Entity<WebOrder>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<WebOrder>().HasQueryFilter(x => x.TenantId == TenantId);

        // The check constraint requires strictly positive quantities and non-negative prices, fees
        // and totals. vat_rate must be a fraction between 0 and 1, so 0.23 passes but 23 is
        // rejected.
        b.Entity<WebOrderLine>().ToTable("web_order_lines", t => t.HasCheckConstraint("ck_web_order_line_values", "quantity > 0 AND package_quantity > 0 AND unit_price_brutto >= 0 AND vat_rate >= 0 AND vat_rate <= 1 AND drs_unit_fee >= 0 AND drs_quantity >= 0 AND line_total_brutto >= 0"));
        // This three-column key lets a reservation reference a line together with its order, so a
        // reservation's OrderId must match the order of its line.
        b.Entity<WebOrderLine>().HasAlternateKey(x => new { x.TenantId, x.OrderId, x.Id });
        // Cascade: deleting an order deletes its lines, and through the reservation relationship
        // below it also deletes their reservations.
        b.Entity<WebOrderLine>().HasOne<WebOrder>().WithMany().HasForeignKey(x => new { x.TenantId, x.OrderId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        b.Entity<WebOrderLine>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<WebOrderLine>().HasIndex(x => new { x.TenantId, x.OrderId, x.ExternalLineId }).IsUnique();
        // These decimals are picked by property name and given 28 digits, 14 of them after the
        // point.
        foreach (var n in new[] { nameof(WebOrderLine.Quantity), nameof(WebOrderLine.PackageQuantity), nameof(WebOrderLine.UnitPriceBrutto), nameof(WebOrderLine.DrsUnitFee), nameof(WebOrderLine.DrsQuantity), nameof(WebOrderLine.LineTotalBrutto) })
            b.Entity<WebOrderLine>().Property(n).HasPrecision(28, 14);
        // Precision 9,6 allows six decimals, and the check constraint above keeps the value within
        // 0 to 1.
        b.Entity<WebOrderLine>().Property(x => x.VatRate).HasPrecision(9, 6);
        b.Entity<WebOrderLine>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<WebInventoryReservation>().ToTable("web_inventory_reservations", t => t.HasCheckConstraint("ck_web_reservation_quantity", "quantity > 0"));
        b.Entity<WebInventoryReservation>().HasOne<WebOrderLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.OrderId, x.OrderLineId }).HasPrincipalKey(x => new { x.TenantId, x.OrderId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        // Each order line may have at most one reservation.
        b.Entity<WebInventoryReservation>().HasIndex(x => new { x.TenantId, x.OrderLineId }).IsUnique();
        b.Entity<WebInventoryReservation>().HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId, x.State });
        b.Entity<WebInventoryReservation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        // Reservation quantity keeps six decimals, fewer than the fourteen used for line quantity.
        b.Entity<WebInventoryReservation>().Property(x => x.Quantity).HasPrecision(18, 6);
        b.Entity<WebInventoryReservation>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<WebDelivery>().ToTable("web_deliveries");
        // A DeliveryId is stored once per channel. PayloadHash is only indexed, so the same
        // content may appear under different delivery ids.
        b.Entity<WebDelivery>().HasIndex(x => new { x.TenantId, x.ChannelId, x.DeliveryId }).IsUnique();
        b.Entity<WebDelivery>().HasIndex(x => new { x.TenantId, x.ChannelId, x.PayloadHash });
        b.Entity<WebDelivery>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<WebOrderMutation>().ToTable("web_order_mutations");
        // Mutations are deleted together with their order.
        b.Entity<WebOrderMutation>().HasOne<WebOrder>().WithMany().HasForeignKey(x => new { x.TenantId, x.OrderId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        b.Entity<WebOrderMutation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        // Serves reading one order's mutations by OccurredAt.
        b.Entity<WebOrderMutation>().HasIndex(x => new { x.TenantId, x.OrderId, x.OccurredAt });
        b.Entity<WebOrderMutation>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<WebPublication>().ToTable("web_publications");
        // Kind, aggregate key and fingerprint are not unique per channel: content an aggregate held
        // earlier is stored again when the aggregate returns to it.
        b.Entity<WebPublication>().HasIndex(x => new { x.TenantId, x.ChannelId, x.Kind, x.AggregateKey, x.Fingerprint });
        // Serves queries that filter publications by channel and state and range over
        // NextAttemptAt.
        b.Entity<WebPublication>().HasIndex(x => new { x.TenantId, x.ChannelId, x.State, x.NextAttemptAt });
        b.Entity<WebPublication>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<WebPublication>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<WebConflict>().ToTable("web_conflicts");
        // Conflicts are unique per tenant by OperationId, so recording the same operation twice is
        // rejected.
        b.Entity<WebConflict>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<WebConflict>().HasIndex(x => new { x.TenantId, x.ChannelId, x.State, x.Kind });
        b.Entity<WebConflict>().HasQueryFilter(x => x.TenantId == TenantId);
    }
}
