/*
 * Keeps the till's product list in step with a central catalogue. Saved product records and stock
 * events are checked by version, turned into cards keyed by their display code, and pushed into
 * the product list, the scan indexes and an open menu. Product images come from a per-tenant disk
 * cache or are downloaded behind a semaphore, and a new load starts if the card's image changed
 * during a download. A self-update flow checks for a release and refuses while a sale, payment,
 * editor or pending save is open; otherwise it installs, starts a helper that waits on this
 * process id, and closes. Webshop toggles are sent as an edit mutation, and the returned record is
 * applied through the same product path.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.M2;

namespace DorleNix;

/// <summary>
/// Central catalogue and webshop updates, the QA updater, and product image caching.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Stock passed here is used only when no stock event has been recorded for the product;
    /// otherwise the card keeps its earlier quantity. Example: the old card holds 4 and stock is 9.
    /// If centralStockVersions has the id, the result is 4. If it has no entry, the result is 9.
    /// With no entry and stock null, the result is 4, or 0 for a new card.
    /// </summary>
    private void ApplyCentralProduct(CentralQaCatalogue.Saved saved, decimal? stock = null)
    {
        // A product removed centrally stays removed even when a later save for it arrives.
        if (removedCentralProducts.Contains(saved.ProductId))
        {
            return;
        }

        // existing is null for a product seen for the first time; its current code is passed on so
        // that an alias already shown is kept.
        centralProducts.TryGetValue(saved.ProductId, out var existing);
        var ean = CentralProductDisplayCode(saved, existing?.Ean);
        // Records with no code, an empty code or this fixed code are not shown.
        if (ean is null || ean.Length == 0 || ean == "00000005000000")
        {
            return;
        }

        // Looks under the product's previous code first, so a change of code still finds the old
        // card for the version comparison.
        var old = centralCards.GetValueOrDefault(existing?.Ean ?? ean);
        // A card already under this code owned by another product, or this product's card holding a
        // newer version, wins; older or conflicting saves are discarded.
        if (old is not null && (old.Id != saved.ProductId || saved.Version < old.Version)
            || centralCards.TryGetValue(ean, out var taken) && taken.Id != saved.ProductId)
        {
            return;
        }

        var image = saved.ImageReference;
        var imageChanged = old?.Image != image;
        // Same version, same image, no stock value and no webshop change means nothing visible
        // differs, so the refresh and index rebuild are skipped.
        if (old is not null && saved.Version == old.Version && !imageChanged && !stock.HasValue &&
            (saved.WebshopEnabled is null || saved.WebshopEnabled == old.WebshopEnabled))
        {
            return;
        }

        // The DRS fee is 0 when the record has no configuration id or the id is not in
        // centralDrsFees. The webshop flag falls back to the old card's flag and then to false.
        var card = new CentralQaCatalogue.Card(
            saved.ProductId, saved.Name, saved.SellingPriceBrutto,
            CentralCategory(saved.PrimaryCategoryId), ean, saved.DrsApplicable, saved.Name,
            saved.DrsConfigurationId is { } drs ? centralDrsFees.GetValueOrDefault(drs) : 0,
            (centralStockVersions.ContainsKey(saved.ProductId) ? old?.AvailableQuantity : stock)
                ?? old?.AvailableQuantity ?? 0,
            saved.Amount, saved.Unit, saved.Version, saved.DrsConfigurationId, saved.PackageEan,
            saved.PackageQuantity, saved.DrsQuantityPerMerchandiseUnit, saved.Barcodes,
            saved.AgeRestricted, image, saved.PrimaryCategoryId, saved.TaxClassId,
            saved.PurchaseCostBrutto, saved.TargetGrossMargin,
            saved.WebshopEnabled ?? old?.WebshopEnabled ?? false);

        // A new product is added to the id map and to the displayed list as one shared instance.
        if (!centralProducts.TryGetValue(saved.ProductId, out var product))
        {
            product = new Product { Ean = ean };
            centralProducts.Add(saved.ProductId, product);
            _products.Add(product);
        }

        // Removes the old card's scan entries that point at this product, so codes dropped by the
        // new version stop resolving; entries owned by other products stay.
        if (old is not null)
            foreach (var code in ScanCodes(old))
                if (centralScans.TryGetValue(code, out var scan) && ReferenceEquals(scan.Product, product))
                    centralScans.Remove(code);

        // On a code change the card is re-keyed while the same Product instance is kept and its
        // Ean is updated.
        if (existing is not null && existing.Ean != ean)
        {
            centralCards.Remove(existing.Ean);
            existing.Ean = ean;
        }

        centralCards[ean] = card;
        ApplyCard(product, card);
        IndexCentralProduct(product, card);
        RebuildBarcodeIndex();
        // Clearing the path first stops the old picture from showing while the new one loads.
        if (imageChanged)
        {
            ApplyCentralImage(product, "");
            LoadCentralImageAsync(product);
        }
        RefreshProducts();
        if (Content is MenuWindow menu)
        {
            menu.RefreshRemoteProducts();
        }
        lastCentralUpdate = $"Cập nhật gần nhất {DateTime.Now:HH:mm:ss} · {ean} · {saved.Name}";
        // Stopping before starting restarts the notice timer on every update.
        centralUpdateNotice.Stop();
        centralUpdateNotice.Start();
        RefreshCentralStatus();
        Smoke.Event("CENTRAL_QA_PRODUCT_APPLIED", new { code = ean, saved.Version });
    }

    /// <summary>
    /// Stock events for locally inventoried products only trigger a drain of offline sales. Other
    /// events apply only to known central products whose event version is newer than the last one
    /// recorded; equal or older versions are ignored.
    /// </summary>
    private void ApplyCentralStock(CentralQaCatalogue.StockEvent change)
    {
        if (localInventoryProducts.Contains(change.Id))
        {
            _ = DrainOfflineSalesAsync();
            return;
        }
        if (!centralProducts.TryGetValue(change.Id, out var product)
            || (centralStockVersions.TryGetValue(change.Id, out var version) && version >= change.Version))
        {
            return;
        }
        centralStockVersions[change.Id] = change.Version;
        // The card record is replaced with a copy that carries the new quantity.
        centralCards[product.Ean] = centralCards[product.Ean] with { AvailableQuantity = change.Quantity };
        product.CentralStock = change.Quantity;
        // The decimal is clamped to the int range before the cast, which truncates: 3.7 becomes 3.
        product.Stock = (int)Math.Clamp(change.Quantity, int.MinValue, int.MaxValue);
        lastCentralUpdate = $"Tồn kho · {product.Ean} · {change.Quantity:0.######}";
        centralUpdateNotice.Stop();
        centralUpdateNotice.Start();
        RefreshCentralStatus();
        Smoke.Event("CENTRAL_QA_STOCK_APPLIED", new { code = product.Ean, change.Version });
    }

    /// <summary>
    /// A non-blank Ean wins. Otherwise the code comes from searchable ALIAS barcodes: the one
    /// matching the current code (case-insensitive) if any, else the first. With no barcodes or no
    /// such alias, the result is null. Example: aliases "A1" and "b2" with current code "B2" give
    /// "b2".
    /// </summary>
    private static string? CentralProductDisplayCode(CentralQaCatalogue.Saved saved, string? currentCode)
        => !string.IsNullOrWhiteSpace(saved.Ean)
            ? saved.Ean
            : saved.Barcodes?.Where(item => item.Role == "ALIAS" && item.Searchable).ToArray() is { } aliases
                ? aliases.FirstOrDefault(item => item.Value.Equals(currentCode, StringComparison.OrdinalIgnoreCase))?.Value
                  ?? aliases.FirstOrDefault()?.Value
                : null;

    /// <summary>
    /// Cart lines with the same Ean get the same path, so the cart shows the same image.
    /// </summary>
    private void ApplyCentralImage(Product product, string path)
    {
        product.ImagePath = path;
        foreach (var line in _cart.Where(line => line.Ean == product.Ean))
        {
            line.ImagePath = path;
        }
    }

    /// <summary>
    /// Starts a load for each card that has an image reference but whose product has no image path
    /// yet; the loads run together, and the semaphore in LoadCentralImageAsync limits the
    /// downloads.
    /// </summary>
    private Task LoadMissingCentralImagesAsync()
        => Task.WhenAll(centralCards.Values
            .Where(card => !string.IsNullOrWhiteSpace(card.Image)
                && centralProducts[card.Id].ImagePath.Length == 0)
            .Select(card => LoadCentralImageAsync(centralProducts[card.Id])).ToArray());

    private async Task LoadCentralImageAsync(Product product)
    {
        // Without central sales state or an image reference on the card there is nothing to load.
        if (centralSales is null || !centralCards.TryGetValue(product.Ean, out var card)
            || string.IsNullOrWhiteSpace(card.Image))
            return;
        var directory = Path.Combine(centralSales.StateDirectory, "product-images");
        var cached = CentralQaImages.CachedPath(card.Image, centralScope.TenantId, card.Id, directory);
        // An empty path means no cached file exists.
        if (cached.Length > 0)
        {
            ApplyCentralImage(product, cached);
            return;
        }
        // centralImagesLoading allows one download per product id at a time; a second call returns
        // at once.
        if (!centralImagesLoading.Add(card.Id)) return;
        await centralImageDownloads.WaitAsync();
        try
        {
            var path = await CentralQaImages.GetAsync(card.Image, centralScope.TenantId, card.Id, directory);
            // The result is applied only if the card still holds the same image reference, so a
            // superseded download does not overwrite a newer one.
            if (centralCards[product.Ean].Image == card.Image && path.Length != 0)
                ApplyCentralImage(product, path);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged; the product keeps its empty image path.
            Smoke.Event("CENTRAL_QA_IMAGE_FAILED", ex.GetType().Name);
        }
        finally
        {
            centralImagesLoading.Remove(card.Id);
            centralImageDownloads.Release();
            // If the image changed during the download, a new load starts after the id is cleared
            // and the slot is released, so it is not blocked by this call.
            if (centralCards.TryGetValue(product.Ean, out var latest)
                && latest.Image != card.Image
                && !string.IsNullOrWhiteSpace(latest.Image))
                _ = LoadCentralImageAsync(product);
        }
    }

    /// <summary>
    /// Turns the update button orange with the release version as its tooltip when a release
    /// exists, and white otherwise. It does nothing if the menu is no longer the window content.
    /// </summary>
    private async Task HighlightCentralUpdateAsync(MenuWindow menu)
    {
        // Startup must remain usable; an update check failure is non-critical.
        try
        {
            var release = await CentralQaUpdate.CheckAsync();
            if (!ReferenceEquals(Content, menu))
            {
                return;
            }
            menu.CentralUpdateButton.Foreground =
                release is null ? Brushes.White : Brushes.Orange;
            menu.CentralUpdateButton.ToolTip =
                release is null ? "Đang dùng phiên bản mới nhất" : "Có bản mới " + release.Version;
        }
        catch { }
    }

    private async Task UpdateCentralQaAsync()
    {
        // A second click while an update is running is ignored.
        if (centralUpdateBusy)
        {
            return;
        }
        // Held carts are not listed, since they are saved to disk before the install.
        if (_payment is not null || _cart.Count > 0 || retainedEditor is not null
            || centralSavePending || centralSales?.HasPending == true)
        {
            MessageBox.Show(this, "Lưu hoặc hủy bản nháp mặt hàng, hoàn tất thanh toán, đơn chờ và giỏ đang bán trước khi cập nhật. Giỏ tạm lưu được giữ nguyên.",
                "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        // The window stays disabled until the finally block, which re-enables it only when no
        // restart is under way.
        centralUpdateBusy = true;
        IsEnabled = false;
        CentralQaStartupWindow? progress = null;
        var restarting = false;
        try
        {
            var release = await CentralQaUpdate.CheckAsync();
            if (release is null)
            {
                MessageBox.Show(this, "POS QA " + CentralQaUpdate.InstalledVersion
                    + " đã là phiên bản mới nhất.", "Cập nhật POS",
                    MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (MessageBox.Show(this, "Cài POS QA " + release.Version
                    + " từ Netcup? POS sẽ đóng và tự mở lại khi cập nhật xong.",
                    "Cập nhật POS", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            progress = new CentralQaStartupWindow(release.Version)
            {
                Title = "Đang cập nhật JALLAVAN POS"
            };
            progress.Show();
            Hide();
            // Held carts are written before installing so they survive the restart.
            _storage.Save(_storage.HeldPath, _held);
            var helperPath = await CentralQaUpdate.InstallAsync(release, progress.Report);

            // The helper gets this process id so it can wait for this POS to exit before
            // relaunching.
            var start = new System.Diagnostics.ProcessStartInfo(helperPath)
            {
                UseShellExecute = false,
                Arguments = $"--wait-pid {Environment.ProcessId}"
            };
            using var relaunch = System.Diagnostics.Process.Start(start)
                ?? throw new IOException("Không tự mở lại được POS.");
            // Setting restarting keeps the window disabled while it closes.
            restarting = true;
            progress.Finish();
            Close();
        }
        catch (Exception ex)
        {
            // On failure the progress window is closed and the main window is shown again before
            // the message, so the message has a visible owner.
            if (progress?.IsVisible == true)
            {
                progress.Finish();
            }
            if (!IsVisible)
            {
                Show();
            }
            MessageBox.Show(this, "Chưa cập nhật POS. " + ex.Message, "Cập nhật POS",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
        finally
        {
            if (!restarting)
            {
                centralUpdateBusy = false;
                IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Throws instead of queuing when a save is already pending or the card is gone, and returns
    /// without a request when the flag is unchanged. The edit sends the card's fields with Ean as
    /// null, the card version, a new operation id and the new webshop flag.
    /// </summary>
    private async Task SaveCentralWebshopInlineAsync(Product product, bool enabled)
    {
        if (centralSavePending)
        {
            throw new InvalidDataException("Chờ thao tác lưu hiện tại hoàn tất.");
        }
        if (!centralCards.TryGetValue(product.Ean, out var card))
        {
            throw new InvalidDataException("Mặt hàng không còn trong danh mục.");
        }
        if (card.WebshopEnabled == enabled)
        {
            return;
        }
        centralSavePending = true;
        RefreshCentralStatus();
        try
        {
            var result = await centralQa.MutateAsync(centralScope, "EDIT", card.Id,
                new
                {
                    Ean = (string?)null, card.Name, card.Amount, card.Unit, Price = card.Price,
                    PackCode = card.PackageEan, PackQuantity = card.PackageQuantity, card.PrimaryCategoryId, card.TaxClassId,
                    card.PurchaseCostBrutto, card.TargetGrossMargin, card.AgeRestricted,
                    Drs = card.Drs, card.DrsConfigurationId, card.DrsQuantityPerMerchandiseUnit,
                    Version = card.Version, OperationId = Guid.NewGuid(), Webshop = enabled,
                    card.Barcodes
                }, card);
            // The returned record and stock go through ApplyCentralProduct; a response without a
            // product throws after the mutation.
            ApplyCentralProduct(result.Product ?? throw new InvalidDataException("Chưa nhận được mặt hàng đã lưu."), result.Stock);
            _ = DrainOfflineSalesAsync();
        }
        finally
        {
            // The pending flag is cleared even when the mutation fails, so later saves are not
            // blocked.
            centralSavePending = false;
            RefreshCentralStatus();
        }
    }
}
