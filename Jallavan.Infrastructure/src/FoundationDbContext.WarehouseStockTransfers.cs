/*
 * Maps the stock-transfer records onto relational tables through EF Core's model builder.
 * ConfigureStockTransfers handles one entity type at a time. For each it sets the table name, key,
 * column naming and the properties kept out of the schema, then applies the shared entity
 * conventions. Composite and unique indexes back lookups by warehouse, status and time, and
 * enforce unique transfer numbers and receipt idempotency keys. The method only has effect while
 * the model is being built, because it works on the ModelBuilder passed to it.
 */
using Microsoft.EntityFrameworkCore;
using camelColumns = Jallavan.Infrastructure.Database.NamingConventions.UseCamelCaseColumnNames;
using DomainBackup = Jallavan.Domain.BackupRecord;
using DomainCOAAccess = Jallavan.Domain.COAAccess;
using DomainCOAAccount = Jallavan.Domain.COAAccount;
using DomainCOAValidationLog = Jallavan.Domain.COAValidationLog;
using DomainCOAVersion = Jallavan.Domain.COAVersion;
using DomainDestinationTutor = Jallavan.Domain.ShippingTrackTutor;
using DomainDrawdownAdjustment = Jallavan.Domain.DrawdownAdjustment;
using DomainDrawdownAdjustmentLine = Jallavan.Domain.DrawdownAdjustmentLine;
using DomainDrawdownRequest = Jallavan.Domain.DrawdownRequest;
using DomainCoaAccount = Jallavan.Domain.COAAccount;
using DomainDrawdownRequestLine = Jallavan.Domain.DrawdownRequestLine;
using DomainDrawdownRequestNumberSequence = Jallavan.Domain.DrawdownRequestNumberSequence;
using DomainEntity = Jallavan.Domain.Entity;
using DomainEntityInactivationAudit = Jallavan.Domain.EntityInactivationAudit;
using DomainEntityLegalIdentityAudit = Jallavan.Domain.EntityLegalIdentityAudit;
using DomainInactivityReport = Jallavan.Domain.InventoryInactivityReport;
using DomainInactivityReportItem = Jallavan.Domain.InventoryInactivityReportItem;
using DomainInventoryIssue = Jallavan.Domain.InventoryIssue;
using DomainInventoryLine = Jallavan.Domain.InventoryLine;
using DomainInventoryLot = Jallavan.Domain.InventoryLot;
using DomainInventoryPurchase = Jallavan.Domain.InventoryPurchase;
using DomainInventoryRefund = Jallavan.Domain.InventoryRefund;
using DomainInventoryRefundLine = Jallavan.Domain.InventoryRefundLine;
using DomainInventoryReturn = Jallavan.Domain.InventoryReturn;
using DomainInventoryReturnLine = Jallavan.Domain.InventoryReturnLine;
using DomainLogisticsVendor = Jallavan.Domain.ShippingCarrier;
using DomainMot = Jallavan.Domain.MessageOfTheDay;
using DomainOutboxEvent = Jallavan.Domain.OutboxEvent;
using DomainProduct = Jallavan.Domain.Product;
using DomainProductTrashEntry = Jallavan.Domain.ProductTrashEntry;
using DomainProductVariant = Jallavan.Domain.ProductVariant;
using DomainProductVariantTrashEntry = Jallavan.Domain.ProductVariantTrashEntry;
using DomainSaleDispatch = Jallavan.Domain.InventorySaleDispatch;
using DomainSaleDispatchLine = Jallavan.Domain.InventorySaleDispatchLine;
using DomainSalesRequest = Jallavan.Domain.InventorySalesRequest;
using DomainSalesRequestLine = Jallavan.Domain.InventorySalesRequestLine;
using DomainSalesRequestNumberSequence = Jallavan.Domain.InventorySalesRequestNumberSequence;
using DomainSchedulerJob = Jallavan.Domain.SchedulerJob;
using DomainSchedulerJobLog = Jallavan.Domain.SchedulerJobLog;
using DomainSchedulerJobType = Jallavan.Domain.SchedulerJobType;
using DomainSearchProjectionEntry = Jallavan.Domain.SearchProjectionEntry;
using DomainShippingTrack = Jallavan.Domain.ShippingTrack;
using DomainStaff = Jallavan.Domain.Staff;
using DomainStockTransfer = Jallavan.Domain.StockTransfer;
using DomainStockTransferDispatch = Jallavan.Domain.StockTransferDispatch;
using DomainStockTransferDispatchLine = Jallavan.Domain.StockTransferDispatchLine;
using DomainStockTransferLine = Jallavan.Domain.StockTransferLine;
using DomainStockTransferLotAllocation = Jallavan.Domain.StockTransferLotAllocation;
using DomainStockTransferMutation = Jallavan.Domain.StockTransferMutation;
using DomainStockTransferNumberSequence = Jallavan.Domain.StockTransferNumberSequence;
using DomainStockTransferReceipt = Jallavan.Domain.StockTransferReceipt;
using DomainStockTransferReceiptLine = Jallavan.Domain.StockTransferReceiptLine;
using DomainWarehouse = Jallavan.Domain.Warehouse;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext(DbContextOptions<FoundationDbContext> options) : DbContext(options)
{
    private void ConfigureStockTransfers(ModelBuilder b)
    {
        // Wraps ApplyEntityConventions for the builder of T. Each call comes right after that
        // entity's own block, so the conventions see the table, key and ignored properties already
        // set there.
        void ApplyConventions<T>() where T : class => ApplyEntityConventions(b.Entity<T>());

        b.Entity<DomainStockTransferNumberSequence>(e =>
        {
            e.ToTable("stock_transfer_number_sequences");
            // Keyed by OriginWarehouseId alone, so there is at most one sequence row per origin
            // warehouse and numbering is kept separately for each origin.
            e.HasKey(x => x.OriginWarehouseId);
            // Ignored properties get no column and are neither loaded from nor saved to the
            // database.
            e.Ignore(x => x.StartingStatusProcessing);
            e.Ignore(x => x.StartingStatusVerified);
            e.ConfigureColumnNames();
        });
        ApplyConventions<DomainStockTransferNumberSequence>();
        b.Entity<DomainStockTransfer>(e =>
        {
            e.ToTable("stock_transfers");
            e.HasKey(x => x.Id);
            e.Ignore(x => x.StartingDraftSelfAcknowledgmentDisposition);
            e.ConfigureColumnNames();
            // Two transfers with the same StockTransferNumber cannot both be stored; the second
            // insert fails in the database on save.
            e.HasIndex(x => x.StockTransferNumber).IsUnique();
            // Each of these composite indexes leads with a warehouse id and ends with CreatedAt.
            // They serve queries that filter by origin, destination or status and then order or
            // range by creation time.
            e.HasIndex(x => new { x.OriginWarehouseId, x.DestinationWarehouseId, x.CreatedAt });
            e.HasIndex(x => new { x.OriginWarehouseId, x.Status, x.CreatedAt });
            e.HasIndex(x => new { x.DestinationWarehouseId, x.Status, x.CreatedAt });
            // Filtered index over only part of the table. A row is included only when both
            // TripDate and UnloadingEnd are set, the number is non-empty, and the stored Status
            // integer is 0, 1 or 2. A transfer whose Status is stored as 3 is left out. The filter
            // is raw SQL with quoted column names, so renaming those columns or renumbering the
            // Status enum changes which rows it covers.
            e.HasIndex(x => new { x.TripDate, x.UnloadingEnd })
                .HasDatabaseName("ix_stock_transfers_open_timeline_reservations")
                .HasFilter("\"TripDate\" IS NOT NULL AND \"UnloadingEnd\" IS NOT NULL AND \"StockTransferNumber\" <> '' AND \"Status\" IN (0,1,2)");
            // Caps the transfer number column at 64 characters.
            e.Property(x => x.StockTransferNumber).HasMaxLength(64);
            // Status is stored as the enum's integer value, which is what the index filter above
            // compares against. Reordering the enum members changes what existing rows mean.
            e.Property(x => x.Status).HasConversion<int>();
        });
        ApplyConventions<DomainStockTransfer>();
        b.Entity<DomainStockTransferLine>(e =>
        {
            e.ToTable("stock_transfer_lines");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            // Supports loading all lines of one transfer, optionally narrowed to a single product.
            e.HasIndex(x => new { x.StockTransferId, x.ProductId });
            // VariantIdForServiceBoundary is kept out of the table here and on the dispatch and
            // receipt lines.
            e.Ignore(x => x.VariantIdForServiceBoundary);
        });
        ApplyConventions<DomainStockTransferLine>();
        b.Entity<DomainStockTransferDispatch>(e =>
        {
            e.ToTable("stock_transfer_dispatches");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            e.Ignore(x => x.StartingAffirmationDisposition);
        });
        ApplyConventions<DomainStockTransferDispatch>();
        b.Entity<DomainStockTransferDispatchLine>(e =>
        {
            e.ToTable("stock_transfer_dispatch_lines");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            e.Ignore(x => x.VariantIdForServiceBoundary);
        });
        ApplyConventions<DomainStockTransferDispatchLine>();
        b.Entity<DomainStockTransferReceipt>(e =>
        {
            e.ToTable("stock_transfer_receipts");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            // Unique per pair, so a repeated IdempotencyKey from the same origin warehouse is
            // rejected on save. The same key under a different origin is accepted.
            e.HasIndex(x => new { x.IdempotencyKey, x.OriginWarehouseId }).IsUnique();
            e.Ignore(x => x.StartingAffirmationDisposition);
        });
        ApplyConventions<DomainStockTransferReceipt>();
        b.Entity<DomainStockTransferReceiptLine>(e =>
        {
            e.ToTable("stock_transfer_receipt_lines");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            e.Ignore(x => x.VariantIdForServiceBoundary);
        });
        ApplyConventions<DomainStockTransferReceiptLine>();
        b.Entity<DomainStockTransferLotAllocation>(e =>
        {
            e.ToTable("stock_transfer_lot_allocations");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            // Supports finding a transfer's allocations in a given state, with AllocationState
            // stored as its integer value.
            e.HasIndex(x => new { x.StockTransferId, x.AllocationState });
            e.Property(x => x.AllocationState).HasConversion<int>();
        });
        ApplyConventions<DomainStockTransferLotAllocation>();
        b.Entity<DomainStockTransferMutation>(e =>
        {
            e.ToTable("stock_transfer_mutations");
            e.HasKey(x => x.Id);
            e.ConfigureColumnNames();
            // The mutation's boundary-facing product, variant and kind properties are not
            // persisted.
            e.Ignore(x => x.ProductIdForServiceBoundary);
            e.Ignore(x => x.VariantIdForServiceBoundary);
            e.Ignore(x => x.KindForBoundary);
        });
        ApplyConventions<DomainStockTransferMutation>();
    }
}
