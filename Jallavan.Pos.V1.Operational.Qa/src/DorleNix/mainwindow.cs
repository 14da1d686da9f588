/*
 * Connects the till to a central QA catalogue and sales service. A catalogue snapshot builds
 * products, cards and a scan-code lookup, and watch messages then apply product, category, stock,
 * sales and status changes one at a time. Offline authority preparation, local inventory reads,
 * offline sale draining and history refreshes share busy and requested flags, so overlapping
 * triggers collapse into one follow-up run instead of running at the same time.
 * RefreshCentralStatus turns the connection state and the queue summaries into a coloured status
 * dot and a tooltip.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using static DorleNix.App;
using M2 = Jallavan.M2;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>
    /// Puts the entered EAN first as the UNIT barcode with multiplier 1. It then keeps the card's
    /// other barcodes, except UNIT-role entries, entries equal to the EAN (ignoring case) and the
    /// card's old package EAN (compared case-sensitively). A new package code is appended last as
    /// PACK. For example, card barcodes [X UNIT, C CASE, P0 = old package] with EAN E and package P
    /// of quantity 6 give [E UNIT 1, C CASE, P PACK 6]. Whenever package is non-null, packQuantity
    /// must be non-null, because .Value throws on an empty nullable.
    /// </summary>
    private static List<M2.CentralQaCatalogue.Barcode> BuildCentralBarcodeMappings(
        M2.CentralQaCatalogue.Card? card,
        string ean,
        string? package,
        int? packQuantity)
    {
        var values = new List<M2.CentralQaCatalogue.Barcode>
        {
            new(ean, "UNIT", 1, true)
        };
        values.AddRange((card?.Barcodes ?? []).Where(item =>
            item.Role != "UNIT" &&
            !item.Value.Equals(ean, StringComparison.OrdinalIgnoreCase) &&
            item.Value != card?.PackageEan));
        if (package is not null)
        {
            values.Add(new M2.CentralQaCatalogue.Barcode(
                package,
                "PACK",
                packQuantity!.Value,
                true));
        }

        return values;
    }

    /// <summary>
    /// Copies the draft's Webshop flag into the opening values, so toggling only the webshop
    /// setting does not count as a change that affects the basket.
    /// </summary>
    private static bool HasBasketSensitiveChanges(
        ProductEditorWindow.QaEditorValues opening,
        ProductEditorWindow.QaEditorValues draft) =>
        HasCentralMetadataChanges(opening with { Webshop = draft.Webshop }, draft);

    /// <summary>
    /// Pack codes are compared after trimming, so " 123 " and "123" count as equal. Pack quantity
    /// is compared only when the draft has a pack code, so a quantity edited while the pack code is
    /// blank is ignored.
    /// </summary>
    private static bool HasCentralMetadataChanges(
        ProductEditorWindow.QaEditorValues opening,
        ProductEditorWindow.QaEditorValues draft) =>
        opening.Name != draft.Name ||
        opening.Price != draft.Price ||
        opening.Amount != draft.Amount ||
        opening.Unit != draft.Unit ||
        opening.Category != draft.Category ||
        opening.Drs != draft.Drs ||
        opening.AgeRestricted != draft.AgeRestricted ||
        opening.Webshop != draft.Webshop ||
        opening.PackCode.Trim() != draft.PackCode.Trim() ||
        (!string.IsNullOrWhiteSpace(draft.PackCode) &&
            opening.PackQuantity.Trim() != draft.PackQuantity.Trim());

    /// <summary>
    /// Returns true only for the Submitted outcome; every other submission result gives false.
    /// </summary>
    private static bool PrintCentralQaReceipt(SaleRecord sale) =>
        ReceiptPrinter.SubmitJalnoVexQa(ReceiptPrinter.BuildText(sale)) ==
        M2.ReceiptSubmission.Submitted;

    /// <summary>
    /// Debounces refresh requests. The Tick handler is attached only once, guarded by the wired
    /// flag, because a handler added on every call would run preparation once per request. Each
    /// call restarts the timer, so a burst of requests leads to a single preparation after the last
    /// one.
    /// </summary>
    private void RequestOfflineAuthorityRefresh()
    {
        offlineAuthorityRefreshRequested = true;
        if (!offlineAuthorityTimerWired)
        {
            offlineAuthorityTimerWired = true;
            offlineAuthorityRefreshTimer.Tick += (_, _) =>
            {
                // Stops the timer first, so the guard in PrepareOfflineAuthorityAsync no longer
                // sees it enabled.
                offlineAuthorityRefreshTimer.Stop();
                _ = PrepareOfflineAuthorityAsync();
            };
        }

        // Stopping and then starting a DispatcherTimer resets its countdown, which pushes any
        // pending tick later.
        offlineAuthorityRefreshTimer.Stop();
        offlineAuthorityRefreshTimer.Start();
    }

    private static bool RequiresOfflineAuthorityRefresh(
        M2.CentralQaCatalogue.Card? prior,
        M2.CentralQaCatalogue.Saved next) =>
        prior is null ||
        prior.Name != next.Name ||
        prior.Price != next.SellingPriceBrutto ||
        prior.Amount != next.Amount ||
        prior.Unit != next.Unit ||
        prior.Drs != next.DrsApplicable ||
        prior.DrsConfigurationId != next.DrsConfigurationId ||
        prior.DrsQuantityPerMerchandiseUnit !=
            next.DrsQuantityPerMerchandiseUnit ||
        prior.AgeRestricted != next.AgeRestricted ||
        prior.TaxClassId != next.TaxClassId ||
        prior.PrimaryCategoryId != next.PrimaryCategoryId ||
        prior.PackageEan != next.PackageEan ||
        prior.PackageQuantity != next.PackageQuantity;

    private async Task PrepareOfflineAuthorityAsync()
    {
        // && binds tighter than ||, so a finished preparation is skipped only when no new refresh
        // was requested. A pending debounce tick also skips this run, because that tick will call
        // back here.
        if (offlineAuthorityRefreshTimer.IsEnabled ||
            offlineAuthorityPreparing ||
            offlineAuthorityPrepared && !offlineAuthorityRefreshRequested ||
            centralQa is null ||
            centralScope is null)
        {
            return;
        }

        offlineAuthorityPreparing = true;
        // The flag is cleared before the await, so a request that arrives during the call sets it
        // again and the finally block schedules another run.
        offlineAuthorityRefreshRequested = false;
        try
        {
            var result = await centralQa.CallCommandAsync<OfflineAuthorityPreparation>(
                "--qa-prepare-offline",
                new { Scope = centralScope });
            offlineAuthorityPrepared = result.Ready;
            if (result.Ready)
            {
                // Assumes centralSales is set whenever centralQa and centralScope are.
                centralSales!.UseLocalSales = true;
            }
            if (result.Ready)
            {
                // Local stock is reloaded only after the authority reports Ready.
                await RefreshLocalInventoryAsync();
            }
            RefreshCentralStatus();
            M2.Smoke.Event("CENTRAL_QA_OFFLINE_AUTHORITY", result.Status);
        }
        catch (Exception exception)
        {
            M2.Smoke.Event("CENTRAL_QA_OFFLINE_AUTHORITY_FAILED", exception.GetType().Name);
        }
        finally
        {
            offlineAuthorityPreparing = false;
            // A request made during the run goes back through the debounce timer instead of
            // running straight away.
            if (offlineAuthorityRefreshRequested)
            {
                RequestOfflineAuthorityRefresh();
            }
        }
    }

    /// <summary>
    /// Skips entries whose revision is lower than the highest revision seen so far; an equal
    /// revision is still applied. For revisions 5, 3, 7, the entry with 3 is skipped and the stored
    /// revision ends at 7. The revision also advances for entries whose product is unknown.
    /// </summary>
    private void ApplyLocalInventory(
        IEnumerable<M2.CentralQaSales.LocalInventory> inventory)
    {
        foreach (var entry in inventory)
        {
            if (entry.Revision < localInventoryRevision) continue;
            localInventoryRevision = entry.Revision;
            if (!centralProducts.TryGetValue(entry.ProductId, out var product))
            {
                continue;
            }

            localInventoryProducts.Add(entry.ProductId);
            product.CentralStock = entry.Quantity;
            // Quantity is clamped into the int range before the cast, so a very large central
            // quantity shows as int.MaxValue instead of wrapping.
            product.Stock = unchecked((int)Math.Clamp(
                entry.Quantity,
                int.MinValue,
                int.MaxValue));
            // Relies on every known product having a card under its EAN; LoadCentralProducts adds
            // the two together.
            centralCards[product.Ean] = centralCards[product.Ean] with
            {
                AvailableQuantity = entry.Quantity
            };
        }

        // The menu is refreshed once, after all entries are applied.
        if (Content is MenuWindow menu) menu.RefreshRemoteProducts();
    }

    private async Task RefreshLocalInventoryAsync()
    {
        // Does nothing when there is no sales connection.
        if (centralSales is null)
        {
            return;
        }

        try
        {
            ApplyLocalInventory(await centralSales.ReadLocalInventoryAsync());
        }
        catch (Exception exception)
        {
            // Failures are only logged, so callers such as the offline preparation carry on.
            M2.Smoke.Event(
                "CENTRAL_QA_LOCAL_INVENTORY_FAILED",
                exception.GetType().Name);
        }
    }

    private async Task DrainOfflineSalesAsync()
    {
        // Runs only while ONLINE, and a second call is ignored while a drain is already running.
        if (offlineDrainRunning || centralConnectionStatus != "ONLINE" || centralSales is null)
            return;
        offlineDrainRunning = true;
        try
        {
            var result = await centralSales.DrainOfflineAsync();
            offlineQueueSummary = result.Summary;
            localCatalogueSummary = result.Catalogue;
            // Products saved while draining are applied the same way watch updates are, with null
            // as the second argument.
            foreach (var saved in result.Products ?? [])
                ApplyCentralProduct(saved, null);
            if (result.Inventory is not null)
                ApplyLocalInventory(result.Inventory);
            // Logs an event only when the drain actually tried to send something.
            if (result.Attempted > 0)
                M2.Smoke.Event("CENTRAL_QA_OFFLINE_DRAIN", result.Attempted);
            RefreshCentralStatus();
        }
        catch (Exception exception)
        {
            M2.Smoke.Event("CENTRAL_QA_OFFLINE_DRAIN_FAILED", exception.GetType().Name);
        }
        finally { offlineDrainRunning = false; }
    }

    private async Task RestoreLocalSaleAsync()
    {
        try
        {
            // Stock is reloaded before the pending sale is recovered.
            await RefreshLocalInventoryAsync();
            var sale = await centralSales!.RecoverLocalPendingAsync();
            if (sale is null) return;
            // Duplicates are detected by Id together with TerminalId, so the same number from
            // another terminal is still added.
            if (!_sales.Any(item => item.Id == sale.Id && item.TerminalId == sale.TerminalId))
                _sales.Add(sale);
            M2.Smoke.Event("CENTRAL_QA_OFFLINE_SALE_RECOVERED", sale.Id);
        }
        catch (Exception exception)
        {
            M2.Smoke.Event("CENTRAL_QA_OFFLINE_RECOVERY_FAILED", exception.GetType().Name);
        }
    }

    private async Task RefreshCentralHistoryAsync()
    {
        // Skipped while a central update is busy. A call made during a running refresh only sets
        // the requested flag, and the finally block runs exactly one more pass.
        if (centralSales is null || centralUpdateBusy) return;
        if (centralHistoryBusy) { centralHistoryRequested = true; return; }
        centralHistoryBusy = true;
        try
        {
            // Offline sales are drained first, so the history read afterwards can include the
            // receipts just sent.
            await DrainOfflineSalesAsync();
            var (changed, current) = await centralSales.RefreshHistoryAsync();
            if (changed)
            {
                // The local sale list is replaced as a whole, and only when the service reports a
                // change.
                _sales.Clear();
                _sales.AddRange(centralSales.Receipts());
                if (Content is MenuWindow menu) menu.RefreshCentralOverview();
                M2.Smoke.Event("CENTRAL_QA_HISTORY_APPLIED", new { _sales.Count });
            }
            // Polls every 3 seconds while the history is current, every 12 seconds otherwise, and
            // every 18 seconds after a failure.
            centralHistoryTimer.Interval = current
                ? TimeSpan.FromSeconds(3)
                : TimeSpan.FromSeconds(12);
        }
        catch (Exception exception)
        {
            centralHistoryTimer.Interval = TimeSpan.FromSeconds(18);
            M2.Smoke.Event("CENTRAL_QA_HISTORY_FAILED", exception.GetType().Name);
        }
        finally
        {
            centralHistoryBusy = false;
            if (centralHistoryRequested)
            {
                centralHistoryRequested = false;
                // The follow-up pass runs only while the window is loaded.
                if (IsLoaded) _ = RefreshCentralHistoryAsync();
            }
        }
    }

    private async Task RecoverCentralSaleAsync()
    {
        // Recovery needs a closed payment window and an empty cart; otherwise the user is told and
        // nothing changes.
        if (_payment is not null || _cart.Count != 0)
        {
            MessageBox.Show(this, "Để khôi phục, hãy đóng cửa sổ thanh toán và đưa giỏ hiện tại về trống.", "JALLAVAN POS");
            return;
        }
        if (!centralSales!.HasPending)
        {
            MessageBox.Show(this, "Máy này không có đơn chờ xác nhận.", "JALLAVAN POS");
            return;
        }

        // The window is disabled while recovery is awaited and re-enabled in finally, even if
        // recovery fails.
        IsEnabled = false;
        try
        {
            var sale = await centralSales.RecoverAsync();
            // Duplicates are detected here by Id alone, unlike RestoreLocalSaleAsync.
            if (!_sales.Any(item => item.Id == sale.Id)) _sales.Add(sale);
            // Starts a history refresh without waiting for it.
            _ = RefreshCentralHistoryAsync();
            MessageBox.Show(
                this,
                $"Central đã xác nhận biên lai {sale.Id}. Có thể in lại trong lịch sử.",
                "JALLAVAN POS");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "JALLAVAN POS");
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void LoadCentralProducts(M2.CentralQaCatalogue.Snapshot snapshot)
    {
        // A missing tax or category list is treated as empty.
        centralTaxes = snapshot.Taxes ?? [];
        ApplyCentralCategories(snapshot.Categories ?? []);
        foreach (var product in snapshot.Products)
        {
            // Records DRS fees by configuration id; when several products share an id, the last
            // positive fee wins.
            if (product.DrsConfigurationId is { } id && product.DrsFee > 0)
            {
                centralDrsFees[id] = product.DrsFee;
            }
        }

        // Use an automatic DRS default only when exactly one definition
        // carries a fee of 50; otherwise leave the default unset.
        var defaults = centralDrsFees
            .Where(entry => entry.Value == 50m)
            .Select(entry => entry.Key)
            .Take(2)
            .ToArray();
        // Take(2) is enough to tell exactly one match from several. With no match or with two
        // matches, the existing default is left as it is.
        if (defaults.Length == 1)
        {
            defaultCentralDrs = defaults[0];
        }

        foreach (var card in snapshot.Products)
        {
            var ean = card.Barcode ?? "";
            // Cards with a blank barcode or with this fixed code are not turned into products.
            if (string.IsNullOrWhiteSpace(ean) ||
                ean == "00000005000000")
            {
                continue;
            }
            var product = new Product { Ean = ean };
            // The card, the product and the scan index are all keyed from the same card, so later
            // lookups by EAN or product id find matching entries.
            centralCards.Add(ean, card);
            centralProducts.Add(card.Id, product);
            ApplyCard(product, card);
            if (!string.IsNullOrWhiteSpace(card.Image))
            {
                // An image path is resolved only for cards that name an image. It is stored under
                // the sales state directory, so centralSales must already be set.
                product.ImagePath = M2.CentralQaImages.CachedPath(
                    card.Image,
                    snapshot.Scope.TenantId,
                    card.Id,
                    System.IO.Path.Combine(centralSales!.StateDirectory, "product-images"));
            }
            IndexCentralProduct(product, card);
            _products.Add(product);
        }
    }

    /// <summary>
    /// Falls back to NoCentralGroup when the id is null or the category is not known.
    /// </summary>
    private string CentralCategory(Guid? id) =>
        id is { } categoryId && centralCategories.TryGetValue(categoryId, out var name)
            ? name
            : NoCentralGroup;

    private void ApplyCard(Product product, M2.CentralQaCatalogue.Card card)
    {
        // The authority name takes precedence over the plain name when it is present.
        product.Name = card.AuthorityName ?? card.Name;
        product.Price = card.Price;
        product.Category = CentralCategory(card.PrimaryCategoryId);
        product.Amount = card.Amount;
        // The unit "pcs" is shown as "db"; any other unit is copied unchanged.
        product.Unit = card.Unit == "pcs" ? "db" : card.Unit;
        product.Version = card.Version;
        product.HasDrs = card.Drs;
        product.CentralAgeRestricted = card.AgeRestricted;
        product.WebshopEnabled = card.WebshopEnabled;
        product.CentralStock = card.AvailableQuantity;
        product.Stock = unchecked((int)Math.Clamp(
            card.AvailableQuantity,
            int.MinValue,
            int.MaxValue));
        product.PackageEan = card.PackageEan ?? "";
        // A missing package quantity counts as 1. A fractional or non-positive quantity throws
        // through ScanQuantity.
        product.PackageQuantity = ScanQuantity(card.PackageQuantity ?? 1);
    }

    /// <summary>
    /// Yields every barcode value, followed by the main barcode and the package EAN. A missing
    /// value becomes an empty string, and duplicates are kept.
    /// </summary>
    private static IEnumerable<string> ScanCodes(M2.CentralQaCatalogue.Card card) =>
        (card.Barcodes ?? []).Select(barcode => barcode.Value).Concat([
            card.Barcode ?? "",
            card.PackageEan ?? "",
        ]);

    /// <summary>
    /// Maps each scannable code to the product and the quantity one scan adds. The EAN is entered
    /// first with quantity 1. Other barcodes use their multiplier, and the package EAN is written
    /// last, so it wins over a barcode with the same value. For example, EAN E, barcode C with
    /// multiplier 6 and package P of 12 give E→1, C→6 and P→12.
    /// </summary>
    private void IndexCentralProduct(
        Product product,
        M2.CentralQaCatalogue.Card card)
    {
        product.SearchBarcodes = [.. (card.Barcodes ?? []).Select(code => code.Value)];
        centralScans[product.Ean] = (product, 1);
        foreach (var barcode in card.Barcodes ?? [])
        {
            // Skips the EAN here (ignoring case), so a barcode entry cannot replace its quantity
            // of 1.
            if (!barcode.Value.Equals(product.Ean, StringComparison.OrdinalIgnoreCase))
            {
                centralScans[barcode.Value] = (product, ScanQuantity(barcode.Multiplier));
            }
        }
        if (product.PackageEan.Length != 0)
        {
            centralScans[product.PackageEan] = (product, product.PackageQuantity);
        }
    }

    /// <summary>
    /// Accepts only whole numbers from 1 to int.MaxValue. For example, 6 gives 6, while 0 and 2.5
    /// throw InvalidDataException.
    /// </summary>
    private static int ScanQuantity(decimal quantity)
    {
        if (quantity < 1 || quantity > int.MaxValue ||
            decimal.Truncate(quantity) != quantity)
        {
            throw new InvalidDataException("Số lượng trong mã lốc Central không hợp lệ.");
        }
        return (int)quantity;
    }

    /// <summary>
    /// The no-group entry always comes first, followed by the category names in sorted order.
    /// </summary>
    private string[] CentralGroups() =>
        [
            NoCentralGroup,
            .. centralCategories.Values.Order()
        ];

    private bool TryOpenCentralProduct(string code)
    {
        // The code is trimmed before lookup; an unknown code returns false without opening
        // anything.
        if (!centralScans.TryGetValue(code.Trim(), out var match))
        {
            return false;
        }

        OpenCentralProductEditor(match.Product);
        return true;
    }

    /// <summary>Keeps one catalogue watch running across transient
    /// failures.</summary>
    private Task WatchCentralCatalogueAsync(
        string cursor,
        CancellationToken ct) =>
        CentralWatchRecovery.RunAsync(
            token => WatchCentralCatalogueOnceAsync(cursor, token),
            () =>
            {
                // Run by CentralWatchRecovery before each restart, to show the reconnecting state.
                // The predicate passed after it is true once the status has become
                // RELOAD_REQUIRED.
                centralConnectionStatus = "RECONNECTING";
                RefreshCentralStatus();
                M2.Smoke.Event("CENTRAL_QA_WATCH_RESTART", "RETRYING");
            },
            () => centralConnectionStatus == "RELOAD_REQUIRED",
            ct);

    /// <summary>
    /// Each watch message is handled by the first field it carries, in this order: receipt
    /// settings, removed product, categories, inventory, sales change, product. Only a message with
    /// none of these is treated as a status update. Cancellation is swallowed while the token is
    /// cancelled. Other errors set FAILED and are not rethrown.
    /// </summary>
    private async Task WatchCentralCatalogueOnceAsync(
        string cursor,
        CancellationToken ct)
    {
        try
        {
            await centralQa!.WatchAsync(centralScope!, cursor, message =>
            {
                // Messages that arrive after cancellation are ignored.
                if (ct.IsCancellationRequested) return;
                if (message.ReceiptSettingsChanged)
                {
                    _ = RefreshReceiptSettingsAsync();
                    return;
                }
                if (message.RemovedProductId is { } removedId)
                {
                    ApplyRemovedProduct(removedId);
                    return;
                }
                if (message.Categories is { } changedCategories)
                {
                    ApplyCentralCategories(changedCategories);
                    return;
                }
                if (message.Inventory is { } inventory)
                {
                    ApplyCentralStock(inventory);
                    return;
                }
                if (message.SalesChanged)
                {
                    // A sales change triggers a history refresh only while the history timer is
                    // running.
                    if (centralHistoryTimer.IsEnabled)
                    {
                        _ = RefreshCentralHistoryAsync();
                    }
                    return;
                }
                if (message.Product is { } saved)
                {
                    // The prior card is read before the save is applied, so the comparison is made
                    // against the card as it was.
                    centralProducts.TryGetValue(saved.ProductId, out var priorProduct);
                    var priorCard = priorProduct is null
                        ? null
                        : centralCards.GetValueOrDefault(priorProduct.Ean);
                    var reloadOfflineAuthority = RequiresOfflineAuthorityRefresh(
                        priorCard,
                        saved);
                    ApplyCentralProduct(saved, null);
                    if (reloadOfflineAuthority)
                    {
                        RequestOfflineAuthorityRefresh();
                    }
                    return;
                }
                // From here on the message is a plain status update.
                centralConnectionStatus = message.Status;
                RefreshCentralStatus();
                M2.Smoke.Event("CENTRAL_QA_SYNC_STATUS", message.Status);
                // Every ONLINE message starts these helpers again; the offline preparation's own
                // guard skips work that is already done.
                if (message.Status == "ONLINE")
                {
                    StartWebshopIndicator();
                    StartCustomerSync();
                    _ = PrepareOfflineAuthorityAsync();
                    _ = LoadMissingCentralImagesAsync();
                    _ = RefreshReceiptSettingsAsync();
                }
                // The history timer runs from Loaded (StartCentralHistory); an ONLINE status starts it
                // only when it is not running, so a later status repeat does not start a second loop.
                if (message.Status == "ONLINE" && !centralHistoryTimer.IsEnabled)
                {
                    centralHistoryTimer.Start();
                    _ = RefreshCentralHistoryAsync();
                }
            }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // When cancelled, the status is left unchanged.
            if (ct.IsCancellationRequested) return;
            centralConnectionStatus = "FAILED";
            RefreshCentralStatus();
            M2.Smoke.Event("CENTRAL_QA_SYNC_FAILED", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Later checks override earlier ones. Customer sync beats catalogue sync, which beats the
    /// sales queue. The customer check also runs when offline, so pending customers turn a red dot
    /// orange.
    /// </summary>
    private void RefreshCentralStatus()
    {
        // A green dot means online with the catalogue in sync; pending sales,
        // catalogue items or customers turn it orange.
        var (color, status) = centralConnectionStatus switch
        {
            "ONLINE" when centralSavePending || receiptSettingsRefreshing || centralUpdateNotice.IsEnabled => (
                Brushes.Orange, "Đang đồng bộ danh mục"),
            "ONLINE" => (Brushes.LimeGreen, "Online · Đã đồng bộ danh mục"),
            "SYNCING" or null => (Brushes.Orange, "Đang đồng bộ danh mục"),
            "RECONNECTING" => (Brushes.Red, "Offline · Đang thử kết nối lại Central"),
            "RELOAD_REQUIRED" => (Brushes.Red, "Offline · Mở lại POS để tải danh mục"),
            _ => (Brushes.Red, "Offline · Chưa kết nối Central")
        };

        // Null lines, such as a missing last update or an unprepared offline authority, are left
        // out of the tooltip.
        void SetDot(Ellipse dot)
        {
            dot.Visibility = Visibility.Visible;
            dot.Fill = color;
            AutomationProperties.SetName(dot, status);
            dot.ToolTip = string.Join(
                "\n",
                new[]
                {
                    status,
                    lastCentralUpdate,
                    offlineAuthorityPrepared ? "Đã chuẩn bị bán offline" : null
                }.Where(text => text is not null));
        }

        if (centralConnectionStatus == "ONLINE" && offlineQueueSummary is { } queue)
        {
            // Pending 2, RetryDelayed 1 and Conflicts 1 give 3 waiting and 1 needing attention.
            var waiting = queue.Pending + queue.RetryDelayed + queue.AuthBlocked;
            var attention = queue.Conflicts + queue.Rejected +
                queue.RemediationBlocked;
            if (waiting + attention > 0)
            {
                (color, status) = (
                    Brushes.Orange,
                    $"Đồng bộ đơn · {waiting} đang chờ · {attention} cần kiểm tra");
            }
        }
        if (centralConnectionStatus == "ONLINE" && localCatalogueSummary is { } catalogue &&
            catalogue.Pending + catalogue.Conflicts > 0)
        {
            (color, status) = (
                Brushes.Orange,
                $"Đồng bộ mặt hàng · {catalogue.Pending} đang chờ · {catalogue.Conflicts} cần kiểm tra");
        }
        if (customerPending > 0)
        {
            (color, status) = (
                Brushes.Orange,
                $"Khách hàng · {customerPending} đang chờ đồng bộ / cần kiểm tra"
            );
        }

        // The main window dot is always updated; the menu's dot only while the menu is showing.
        SetDot(CentralStatusDot);
        if (Content is MenuWindow menu)
        {
            SetDot(menu.CentralMenuStatusDot);
        }
    }
}
