/*
 * Holds the shared state of one local-first certification run that uses two local stores, a
 * primary and a secondary, and supplies the update builders and readiness checks the run needs.
 * Each measured change is committed to the primary store and drained through the primary gateway.
 * The run then waits for its outbox entry to reach "SYNCED" and for the secondary store's copy of
 * the product to satisfy a check. The public fields, such as the stores, productId, suffix,
 * package, drs and adjusted, must be set before any method that reads them is called.
 */
using System.Diagnostics;
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : Application
{
    private sealed class LocalFirstCertificationRun
    {
        public TesterLocalOperationalStore primaryStore;
        public LocalFirstProductGateway primaryGateway;
        /// <summary>
        /// Completed on the first online notification; TrySetResult makes later notifications
        /// harmless instead of throwing.
        /// </summary>
        public TaskCompletionSource connected;
        public Guid createOperation;
        public TesterLocalOperationalStore secondaryStore;
        public Guid productId;
        /// <summary>
        /// Largest secondary wait seen so far across all MeasureUpdateAsync calls.
        /// </summary>
        public TimeSpan maxPropagation;
        /// <summary>
        /// Collects entries such as "rename_840ms", one per measured update.
        /// </summary>
        public List<string> updateResults;
        public string suffix;
        public PosProductImageResult localImage;
        public string unit;
        public string package;
        public ProductCardModel drs;
        public PosInventoryAdjustmentResult adjusted;
        public PosProductUpdate offlineOneUpdate;
        public PosProductUpdate offlineTwoUpdate;

        internal void OnConnectivityChanged(bool online, string detail)
        {
            // Offline notifications leave the task pending, so anything awaiting it keeps waiting.
            if (online)
                connected.TrySetResult();
        }

        internal async Task<bool> IsCreateSyncedAsync() =>
            await primaryStore.OutboxStateAsync(createOperation, default) == "SYNCED";

        internal async Task<bool> SecondaryHasProductAsync() =>
            await secondaryStore.GetProductAsync(productId, default) is not null;

        internal async Task MeasureUpdateAsync(
            string label,
            Func<ProductEditorSnapshot, PosProductUpdate> change,
            Func<ProductEditorSnapshot, bool> accepted)
        {
            // The snapshot is read fresh so each builder bases its update on the primary's current
            // Version and values.
            var current = await primaryStore.GetProductAsync(productId, default)
                ?? throw new InvalidOperationException("CERTIFICATION_PRIMARY_PRODUCT_MISSING");
            var update = change(current);
            // endToEnd covers the commit, the drain, the ack wait and the replica wait, while
            // timer starts only after the ack, so it measures the secondary wait alone. For label
            // "rename" the checkpoints are "RENAME_ACK" and "RENAME_POS02" and the latency key is
            // "rename_POS01_TO_POS02".
            var endToEnd = Stopwatch.StartNew();
            await primaryStore.CommitUpdateAsync(productId, update, default);
            await primaryGateway.DrainAsync(default);
            // The ack is waited on using the committed update's own OperationId with a 15 second
            // limit, and the replica wait that follows gets 2 seconds.
            await AwaitCertificationCheckpoint(
                async () => await primaryStore.OutboxStateAsync(update.OperationId, default) == "SYNCED",
                TimeSpan.FromSeconds(15),
                label.ToUpperInvariant() + "_ACK");
            var timer = Stopwatch.StartNew();
            await AwaitCertificationCheckpoint(
                async () =>
                {
                    var replica = await secondaryStore.GetProductAsync(productId, default);
                    // A missing replica counts as not yet accepted rather than as a failure.
                    return replica is not null && accepted(replica);
                },
                TimeSpan.FromSeconds(2),
                label.ToUpperInvariant() + "_POS02");
            timer.Stop();
            endToEnd.Stop();
            RecordCertificationLatency(label + "_POS01_TO_POS02", endToEnd.Elapsed);
            // Only the maximum is kept, so a faster later update does not lower it.
            if (timer.Elapsed > maxPropagation)
                maxPropagation = timer.Elapsed;
            updateResults.Add($"{label}_{timer.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Copies every snapshot field except the name and passes a new version-7 Guid on each
        /// call, so repeated renames never share an id.
        /// </summary>
        internal PosProductUpdate RenameUpdate(ProductEditorSnapshot x) =>
            new PosProductUpdate(
                "LOCAL FIRST RENAMED " + suffix,
                x.Amount,
                x.Unit,
                x.SellingPriceBrutto,
                x.AgeRestricted,
                x.DrsApplicable,
                x.DrsConfigurationId,
                x.PrimaryCategoryId,
                x.Version,
                Guid.CreateVersion7(),
                false,
                x.Ean,
                x.PackageEan,
                x.PackageQuantity,
                x.TaxClassId,
                x.PurchaseCostBrutto,
                x.TargetGrossMargin,
                x.DrsQuantityPerMerchandiseUnit,
                x.Barcodes);

        /// <summary>
        /// Must see the same suffix that RenameUpdate used, or the check never matches.
        /// </summary>
        internal bool IsRenamed(ProductEditorSnapshot x) =>
            x.Name == "LOCAL FIRST RENAMED " + suffix;

        internal async Task<bool> SecondaryHasRemoteImageAsync()
        {
            var reference = (await secondaryStore.GetProductAsync(productId, default))?.ImageReference;
            // Requires an absolute https URI on one fixed host whose last path segment equals the
            // local image's SHA-256. A bare host URI ends in "/", so it fails.
            return reference != null
                && Uri.TryCreate(reference, UriKind.Absolute, out var uri)
                && uri.Scheme == "https"
                && uri.Host == "api.certification-backend.example"
                && uri.Segments.Last() == localImage.Sha256;
        }

        /// <summary>
        /// Sets the unit and package EANs and a package quantity of 24, and replaces the barcodes
        /// with a unit binding of factor 1 and a pack binding of factor 24.
        /// </summary>
        internal PosProductUpdate PackageUpdate(ProductEditorSnapshot x) =>
            new PosProductUpdate(
                x.Name,
                x.Amount,
                x.Unit,
                x.SellingPriceBrutto,
                x.AgeRestricted,
                x.DrsApplicable,
                x.DrsConfigurationId,
                x.PrimaryCategoryId,
                x.Version,
                Guid.CreateVersion7(),
                false,
                unit,
                package,
                24m,
                x.TaxClassId,
                x.PurchaseCostBrutto,
                x.TargetGrossMargin,
                x.DrsQuantityPerMerchandiseUnit,
                [
                    new ProductBarcodeBinding(unit, "UNIT", 1m, true),
                    new ProductBarcodeBinding(package, "PACK", 24m, true),
                ]);

        internal bool HasPackage(ProductEditorSnapshot x) =>
            x.PackageEan == package && x.PackageQuantity == 24m;

        /// <summary>
        /// Turns DRS on, takes the configuration id from the drs card, and passes 24 where the
        /// other builders copy DrsQuantityPerMerchandiseUnit.
        /// </summary>
        internal PosProductUpdate DrsUpdate(ProductEditorSnapshot x) =>
            new PosProductUpdate(
                x.Name,
                x.Amount,
                x.Unit,
                x.SellingPriceBrutto,
                x.AgeRestricted,
                true,
                drs.DrsConfigurationId,
                x.PrimaryCategoryId,
                x.Version,
                Guid.CreateVersion7(),
                false,
                x.Ean,
                x.PackageEan,
                x.PackageQuantity,
                x.TaxClassId,
                x.PurchaseCostBrutto,
                x.TargetGrossMargin,
                24m,
                x.Barcodes);

        internal async Task<bool> SecondaryHasInitialStockAsync() =>
            (await secondaryStore.GetCardAsync(productId, default))?.AvailableQuantity == 5m;

        internal async Task<bool> SecondaryHasAdjustedStockAsync() =>
            (await secondaryStore.GetCardAsync(productId, default))?.AvailableQuantity == adjusted.After;

        internal async Task<bool> PrimaryHasOfflinePriceAsync() =>
            (await primaryStore.GetProductAsync(productId, default))?.SellingPriceBrutto == 352m;

        internal async Task<bool> IsOfflineOneSyncedAsync() =>
            await primaryStore.OutboxStateAsync(offlineOneUpdate.OperationId, default) == "SYNCED";

        internal async Task<bool> IsOfflineTwoSyncedAsync() =>
            await primaryStore.OutboxStateAsync(offlineTwoUpdate.OperationId, default) == "SYNCED";

        internal async Task<bool> SecondaryHasCatchUpAsync()
        {
            var replica = await secondaryStore.GetProductAsync(productId, default);
            // Requires both the 351 price and a name ending in " CATCHUP" under an ordinal
            // comparison; a null replica fails the price comparison first.
            return replica?.SellingPriceBrutto == 351m
                && replica.Name.EndsWith(" CATCHUP", StringComparison.Ordinal);
        }
    }
}
