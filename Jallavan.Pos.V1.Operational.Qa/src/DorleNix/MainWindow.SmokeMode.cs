/*
 * Sets the window up for synthetic QA smoke runs and holds the in-app checks those runs carry out.
 * ApplySmokeIsolation picks one of three setups. A central-scope mode only drives status and
 * catalogue updates. A tester receipt-delivery mode replays F9 until the cart drains and may block
 * on a printed-receipt marker file. A default offline-recovery mode uploads a synthetic sale and
 * presses F9 twice. The last two share qaSyncTimer and the mock QaSession store and central link,
 * and QaStatus rewrites their status texts with local, central and pending counts.
 * VerifyThemeSearchAndOutsideAsync calls VerifySalesUsabilityAsync and other checks, each recorded
 * through QaStore.Require with a named condition, and the appearance, cart and payment outcome
 * they change are put back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Jallavan.QaCheckout;

namespace DorleNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// RequireMode runs before anything else, so if it throws, no handler is attached. The first
    /// two branches end in return, so exactly one setup is applied. Each setup adds Tick, Closed or
    /// Loaded handlers, so calling this method twice would subscribe them twice.
    /// </summary>
    void ApplySmokeIsolation()
    {
        Jallavan.M2.Smoke.RequireMode();
        // The banner is added only when the window content is a Grid; row 0, bottom alignment and
        // z-index 100 place it at the bottom of the first row, above its sibling elements.
        var root = Content as Grid;
        if (root is not null)
        {
            Grid.SetRow(smokeStatus, 0);
            smokeStatus.VerticalAlignment = VerticalAlignment.Bottom;
            Panel.SetZIndex(smokeStatus, 100);
            root.Children.Add(smokeStatus);
        }
        if (centralScope is not null)
        {
            // Each tick stops the notice timer before refreshing, so a later update has to start
            // it again. A failing catalogue discovery or update command is swallowed, so the
            // status refresh above still stands.
            centralUpdateNotice.Tick += (_, _) =>
            {
                // The notice lasts one period after the last update: the tick ends it and the dot
                // shows the synced state again.
                centralUpdateNotice.Stop();
                RefreshCentralStatus();
                try { if (Jallavan.M2.CentralQaCatalogue.Discover(centralScope).Update is { } next) CommandButton(next); }
                catch { }
            };
            // This branch returns before the checkout Closed handlers below are attached, so the
            // web handoff session is the only thing ended on close here.
            Closed += (_, _) => WebCentralHandoff.StopSession();
            // Central smokes are not checkout operations: hide the offline/receipt indicators.
            ConnectionText.Visibility = Visibility.Collapsed;
            RefreshCentralStatus();
            smokeStatus.Visibility = Visibility.Collapsed;
            return; // no checkout queue, packaged smoke, sync timer or product search
        }
        // Without a package path, the menu logo button is disabled in both remaining modes.
        if (qaPackagePath is null) MenuLogoButton.IsEnabled = false;
        // A non-null TesterDelivery selects the receipt-delivery mode. When it is null, the
        // default offline-recovery setup further down runs instead.
        var qaReceiptDelivery = Jallavan.QaCheckout.QaSession.TesterDelivery;
        if (qaReceiptDelivery is not null)
        {
            // receiptState only moves from EMPTY to ATTEMPTED. The closure keeps it, so every tick
            // after the change returns at once.
            var receiptState = "EMPTY";
            // The tick polls for the AttemptedPath marker file. Once it appears, the timer stops,
            // and the receipt goes through the message-box bridge only when DeliverOnStartup is
            // set; errors there are swallowed.
            qaSyncTimer.Tick += (_, _) =>
            {
                if (receiptState == "ATTEMPTED") return;
                if (!System.IO.File.Exists(qaReceiptDelivery!.AttemptedPath)) return;
                qaSyncTimer.Stop();
                receiptState = "ATTEMPTED";
                if (!qaReceiptDelivery!.DeliverOnStartup) return;
                try { ReceiptPrinter.MessageBoxBridge(qaReceiptDelivery!.Receipt); }
                catch { }
            };
            Closed += (_, _) => qaSyncTimer.Stop();
            // Checks out the tester sale as CARD with result OK, passing sales-completed, and
            // ignores any failure. It then waits 50 ms before replaying F9 against the cart.
            Loaded += async (_, _) =>
            {
                try { await Jallavan.QaCheckout.QaSession.Central.CheckoutAsync(new SaleCheckoutRequest(qaReceiptDelivery!.Sale!.Id, qaReceiptDelivery.Sale.TerminalId, "CARD", "OK", null, null, qaReceiptDelivery.Sale), "sales-completed"); } catch { }
                await Task.Delay(50);
                var spooledRecovery = false;
                while (_cart.Count > 0)
                {
                    // Only a Drain result of exactly 1 counts as ready. Any other result, 0
                    // included, makes the pass call Flush(5) on the tester receipts before
                    // pressing F9.
                    var ready = Jallavan.QaCheckout.QaSession.Store.Drain(Jallavan.QaCheckout.QaSession.Central) == 1;
                    if (!ready) Jallavan.QaCheckout.QaSession.TesterReceipts!.Flush(5);
                    // Raising PreviewKeyDown with F9 on this window runs the window's preview key
                    // handlers as if F9 had been pressed.
                    System.Windows.Input.KeyEventArgs f9 = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, System.Windows.Input.Key.F9) { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent };
                    RaiseEvent(f9);
                    // The loop keeps replaying F9 until the cart empties, but only the first pass
                    // without a ready drain waits 1100 ms. After that spooledRecovery is true and
                    // every later pass only yields to the dispatcher before continuing.
                    if (ready || spooledRecovery) await Dispatcher.Yield(DispatcherPriority.ApplicationIdle); else await Task.Delay(1100); // await the normal debounce timer exactly once
                    spooledRecovery = true;
                }
                // Once the cart is empty, products and totals are refreshed before the sync timer
                // starts polling for the attempted marker.
                RefreshProducts();
                RefreshTotals();
                qaSyncTimer.Start();
                // Blocking happens only when BlockUntilDelivered is set and the pending print
                // attempt reports NO_PENDING. Any other result returns and leaves the window
                // running.
                if (!qaReceiptDelivery!.BlockUntilDelivered) return;
                if (CrashWindow.AttemptPendingReceiptPrint(qaReceiptDelivery!.Receipt) != "NO_PENDING") return;
                // Every path through this body returns, so it runs once. A PrintedPath marker seen
                // before the deadline closes the view and shuts the application down normally,
                // while a timeout or a closed acknowledgement window closes the view and kills the
                // process.
                while (true)
                {
                    CrashWindow.ShowView();
                    // With a 250 ms poll, the 90-second deadline allows about 90 / 0.25 = 360
                    // checks of the marker file.
                    var deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline)
                    {
                        // The manager may also close the acknowledgement window. A
                        // deadline still leaves an unknown spooler job retryable.
                        if (!CrashWindow.View.IsVisible) break;
                        if (File.Exists(qaReceiptDelivery!.PrintedPath))
                        {
                            CrashWindow.View.Close();
                            Application.Current.Shutdown();
                            return;
                        }
                        await Task.Delay(250);
                    }
                    CrashWindow.View.Close();
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                    return;
                }
            };
            return;
        }
        // In the default mode, clicking the connection text flips the mock link between online and
        // offline and redraws the status. When the link ends up online, that redraw also drains
        // the queue.
        ConnectionText.MouseLeftButtonUp += (_, _) => { Jallavan.QaCheckout.QaSession.Central.Online = !Jallavan.QaCheckout.QaSession.Central.Online; QaStatus(); };
        // The periodic tick drains pending records to the mock central link and rewrites the
        // status text only when at least one record was sent.
        qaSyncTimer.Tick += (_, _) =>
        {
            var sent = Jallavan.QaCheckout.QaSession.Store.Drain(Jallavan.QaCheckout.QaSession.Central);
            if (sent > 0) QaStatus();
        };
        Closed += (_, _) => qaSyncTimer.Stop();
        Loaded += async (_, _) =>
        {
            try
            {
                // Uploads a fixed one-line synthetic sale of total 1, with id QA-RECOVERY and
                // terminal QA1, through the mock central checkout.
                await Jallavan.QaCheckout.QaSession.Central.CheckoutAsync(new SaleCheckoutRequest("QA-RECOVERY", "QA1", "CARD", "OK", null, null, new SaleRecord { Id = "QA-RECOVERY", TerminalId = "QA1", Total = 1, PaymentMethod = "CARD", Lines = [new CartLine { Ean = "8000000000005", Name = "QA offline unit", Quantity = 1, OriginalPrice = 1 }] }), "sales-completed");
            }
            catch (Exception ex)
            {
                // If the upload fails and a package path is set, the exception type and message are appended as one JSON
                // line to the package file. The run then continues, so the F9 steps still execute.
                if (qaPackagePath is not null) System.IO.File.AppendAllText(qaPackagePath, System.Text.Json.JsonSerializer.Serialize(new { id = "QA-RECOVERY-UPLOAD-EXCEPTION", type = ex.GetType().Name, ex.Message }) + Environment.NewLine);
            }
            await Task.Delay(50);
            // F9 is raised twice in this sequence, each time followed by a wait and a refresh of
            // products and totals. The sync timer starts only after both presses, so timer-driven
            // draining begins after the replay.
            KeyEventArgs f9 = new(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, System.Windows.Input.Key.F9) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            RaiseEvent(f9);
            await Task.Delay(1100); // await the normal debounce timer exactly once
            RefreshProducts();
            RefreshTotals();
            KeyEventArgs f9Again = new(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, System.Windows.Input.Key.F9) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            RaiseEvent(f9Again);
            await Task.Delay(300); // one more action must restore pending recovery
            RefreshProducts();
            RefreshTotals();
            qaSyncTimer.Start();
        };
    }
    /// <summary>
    /// Copies the configured receipt store name, or an empty string when there are no receipt
    /// preferences, to the sales header and its tooltip. It mirrors the name into the menu caption
    /// only while the window content is a MenuWindow.
    /// </summary>
    void RefreshStoreIdentity()
    {
        SalesStoreName.Text = PosPreferences.Receipt?.StoreName ?? "";
        SalesStoreName.ToolTip = SalesStoreName.Text;
        if (Content is MenuWindow settings)
        {
            settings.CentralMenuCaption.Text = SalesStoreName.Text;
            settings.CentralMenuCaption.ToolTip = SalesStoreName.Text;
        }
    }

    /// <summary>
    /// Persists the opposite of the current theme. This handler does not itself call
    /// RefreshThemeButton.
    /// </summary>
    void ToggleTheme_Click(object sender, RoutedEventArgs e) => PosPreferences.SaveAppearance(!PosTheme.IsLight);
    void RefreshThemeButton()
    {
        // The glyph shows the theme to switch to: a moon while light, a sun while dark.
        // UiLanguage.Choose picks the matching Hungarian or Vietnamese tooltip.
        ThemeToggleButton.Content = PosTheme.IsLight ? "☾" : "☀";
        ThemeToggleButton.ToolTip = PosTheme.IsLight ? UiLanguage.Choose("Sötét megjelenés", "Giao diện tối") : UiLanguage.Choose("Világos megjelenés", "Giao diện sáng");
    }

    /// <summary>
    /// Runs VerifyLocalFirstStartupAsync first, then checks search ranking, group revenue,
    /// light-theme colours, the payment and editor windows and the receipt text. It ends by
    /// restoring the appearance read at the start.
    /// </summary>
    internal async Task VerifyThemeSearchAndOutsideAsync()
    {
        await VerifyLocalFirstStartupAsync();
        var first = new Product { Ean = "QA-A", Name = "Coca low", PackageEan = "QA-PACK-A", SearchBarcodes = ["QA-CASE-A"], Price = 100, Amount = 1, Unit = "db", Category = "QA" };
        var best = new Product { Ean = "QA-B", Name = "Coca best", Price = 200, Amount = 1, Unit = "db", Category = "QA" };
        // One sale with QA-A at quantity 1 and QA-B at quantity 5 makes QA-B the best seller. So a
        // name search for coca must list QA-B first, while an exact QA-A barcode still puts QA-A
        // on top.
        SaleRecord[] sales = [new SaleRecord { TerminalId = "QA1", Id = "rank", Total = 1000, Lines = [new() { Ean = "QA-A", Quantity = 1, OriginalPrice = 100 }, new() { Ean = "QA-B", Quantity = 5, OriginalPrice = 200 }] }];
        QaStore.Require(ProductBrowserRules.Select(new[] { first, best }, sales, new HashSet<string>(), "coca").First() == best, "SEARCH_RANKS_BEST_SELLER_FIRST");
        QaStore.Require(ProductBrowserRules.Select(new[] { first, best }, sales, new HashSet<string>(), "QA-A").First() == first, "EXACT_UNIT_BARCODE_STAYS_ABOVE_SUBSTRING_MATCHES");
        QaStore.Require(ProductDisplayRules.Matches(first, "QA-PACK-A") && ProductDisplayRules.Matches(first, "QA-CASE-A"), "PACKAGE_AND_CASE_SEARCH_RETURN_PARENT_PRODUCT");
        // Worked case: the lines add up to 100 + 50 = 150 against a sale total of 140. The 10
        // difference comes out of the single non-fee group (100 - 10 = 90), and the remaining fee
        // shares carry 50, so the shares sum back to 140.
        var revenueSale = new SaleRecord { Total = 140m }; revenueSale.RoundingAdjustment = 0m; revenueSale.Lines = [new CartLine { Ean = "QA-A", Quantity = 1, OriginalPrice = 100m }, new() { Ean = "DRS", Quantity = 1, OriginalPrice = 50m, IsDrs = true }];
        var shares = OverviewGroupRevenue.Calculate(new List<SaleRecord> { revenueSale }, new List<Product> { first });
        QaStore.Require(shares.Sum(g => g.Revenue) == 140m && shares.Single(g => !g.Fee).Revenue == 90m, "GROUP_REVENUE_SHARES_INCLUDE_CART_DISCOUNT_AND_RECONCILE_WITH_TOTAL");
        var directory = Path.GetDirectoryName(_storage.CategoriesPath)!;
        // The receipt text is captured before any theme change, so the final check can compare it
        // against the text after theming.
        var receiptBefore = ReceiptPrinter.BuildText(sales[0]);
        var originalAppearance = PosTheme.IsLight;
        // Forces light mode and reconfigures preferences from the categories directory before the
        // palette is checked. The value saved in originalAppearance is restored on the method's
        // last line.
        PosPreferences.SaveAppearance(true); PosPreferences.Configure(directory); RefreshThemeButton(); UpdateLayout(); // cover startup before any window opens
        QaStore.Require(PosTheme.IsLight && ThemeToggleButton.Content?.ToString() == "☾" && ((SolidColorBrush)Background).Color == Color.FromRgb(241,244,248), "LIGHT_THEME_PERSISTS_AND_CHANGES_PALETTE_ONLY");
        QaStore.Require(PosTheme.Brush("#EEF3FA").Color == Colors.Black && PosTheme.Brush("#ADBBCD").Color == Colors.Black && PosTheme.Brush("#8AC7FE").Color == Colors.Black, "LIGHT_NORMAL_SECONDARY_AND_ACCENT_TEXT_ARE_BLACK");
        QaStore.Require(PosTheme.Brush("#8AC7FF").Color != Colors.Black, "LIGHT_SELECTION_AND_STATUS_ACCENT_REMAINS_COLORED");
        CaptureQaPresentation((FrameworkElement)Content, "checkout-light");
        QaStore.Require(((SolidColorBrush)CheckoutPaymentButton.Background).Color == Color.FromRgb(32,104,68), "LIGHT_CHECKOUT_PRESERVES_DARK_THEME_PAYMENT_GREEN");
        // A payment window for one line priced 100 is shown and given 60 ms to render before its
        // colours are read.
        var payment = new PaymentWindow([new CartLine { Ean = "QA-A", Name = "QA", Quantity = 1, OriginalPrice = 100 }], 0m, 100m, "QA-THEME", null, true) { Owner = this }; payment.Show(); await Task.Delay(60);
        CaptureQaPresentation((FrameworkElement)payment.Content, "payment-light");
        QaStore.Require(((SolidColorBrush)payment.CashButton.Background).Color == Color.FromRgb(32,104,68) && ((SolidColorBrush)payment.CardButton.Background).Color == Color.FromRgb(231,237,244), "LIGHT_UNSELECTED_PAYMENT_MODE_USES_THEME_BUTTON_COLOR");
        // The Card click is simulated by raising the button's Click event directly. The card
        // button must then switch to the payment green.
        payment.CardButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        QaStore.Require(((SolidColorBrush)payment.CardButton.Background).Color == Color.FromRgb(32,104,68), "LIGHT_SELECTED_CARD_USES_PAYMENT_GREEN");
        CaptureQaPresentation((FrameworkElement)payment.Content, "payment-card-light");
        QaStore.Require(((SolidColorBrush)payment.ConfirmButton.Background).Color == Color.FromRgb(32,104,68), "LIGHT_PAYMENT_CONFIRMATION_PRESERVES_DARK_THEME_GREEN");
        await VerifyPaymentPolishAndLabels(payment);
        payment.Close();
        await VerifySalesUsabilityAsync();
        var editor = new ProductEditorWindow(first, false, ["QA"], new PosUser { Role = "manager" }) { Owner = this };
        editor.Show(); await Task.Delay(80);
        CaptureQaPresentation((FrameworkElement)editor.Content, "product-editor-light");
        // Appending a character makes the draft differ, so outside dismissal must refuse.
        // Restoring the name and writing the price as 100.00 brings the values back to the
        // original, so dismissal must then close the editor.
        var draft = editor.NameBox.Text; editor.NameBox.Text = draft + "1";
        QaStore.Require(!PopupDismissal.TryDismiss(editor) && editor.IsVisible, "OUTSIDE_CLICK_PRESERVES_CHANGED_DRAFT");
        editor.NameBox.Text = draft; editor.PriceBox.Text = "100.00";
        QaStore.Require(PopupDismissal.TryDismiss(editor) && !editor.IsVisible, "OUTSIDE_CLICK_CLOSES_AFTER_VALUES_RETURN_TO_ORIGINAL");
        QaStore.Require(ReceiptPrinter.BuildText(sales[0]) == receiptBefore, "THEME_DOES_NOT_CHANGE_RECEIPT_TEXT");
        await VerifyMenuPresentationAsync();
        PosPreferences.SaveAppearance(originalAppearance); RefreshThemeButton();
    }

    /// <summary>
    /// Checks the total caption layout, then drives the quick-sale keys on a temporary cart and
    /// package path. It also covers quick-sale revenue grouping, a no-code photo tile and
    /// cash-payment confirmation. The outer finally restores the package path, the cart lines and
    /// the numeric input, and the inner finally restores the payment outcome, including when a
    /// check throws.
    /// </summary>
    async Task VerifySalesUsabilityAsync()
    {
        var labelPosition = GrandTotalLabel.TranslatePoint(new Point(), CartSummaryBlock);
        var dividerPosition = TotalText.TranslatePoint(new Point(), CartSummaryBlock);
        // The caption's bottom edge, in CartSummaryBlock coordinates, must not pass the top of the
        // total amount text.
        QaStore.Require(labelPosition.Y + GrandTotalLabel.ActualHeight <= dividerPosition.Y, "GRAND_TOTAL_CAPTION_IS_BELOW_DIVIDER_IN_A_SEPARATE_ROW_ABOVE_AMOUNT");
        var previousPackage = qaPackagePath;
        var previousCart = _cart.ToList();
        try
        {
            // Isolated synthetic cart only: prove the state transitions without
            // touching the real catalogue, absolute numbers or Central link.
            qaPackagePath = Path.Combine(Path.GetDirectoryName(_storage.CategoriesPath)!, "repeat-open-proof.json");
            _cart.Clear(); _searchOpen = false; _manualQuantityMode = false; ResetNumericInput(); Keyboard.Focus(SearchOpenButton);
            TypeDigits("500"); SendKeyDown(Key.V); SendKeyDown(Key.V);
            QaStore.Require(_cart.Count == 1 && _cart[0].Quantity == 2 && _cart[0].OriginalPrice == 500m && QuantityInput.Text == "0", "REPEAT_SAME_GROUP_KEY_INCREMENTS_LINE_AND_LEAVES_AMOUNT_ZERO");
            SendKeyDown(Key.I);
            QaStore.Require(_cart.Count == 1 && _cart[0].Quantity == 2, "DIFFERENT_GROUP_WITHOUT_NEW_AMOUNT_ADDS_NOTHING");
            SendKeyDown(Key.V);
            QaStore.Require(_cart[0].Quantity == 2, "DIFFERENT_GROUP_DISARMS_PREVIOUS_REPEAT");
            TypeDigits("1500"); SendKeyDown(Key.E);
            QaStore.Require(_cart.Count == 2 && _cart.Last().OriginalPrice == 1500m && _cart.Last().Quantity == 1 && Total == 2500m && QuantityInput.Text == "0", "NEW_AMOUNT_IS_IMMEDIATELY_REUSABLE_FOR_ANOTHER_GROUP");
            SendKeyDown(Key.E);
            QaStore.Require(_cart.Last().Quantity == 2 && Total == 4000m, "SECOND_GROUP_REPEAT_IS_INDEPENDENT");
            // Another digit key supplies a new amount. Its group line merges
            // rather than creating a second price line inside that group.
            TypeDigits("500"); SendKeyDown(Key.V);
            QaStore.Require(_cart.First().Quantity == 3 && _cart.Count == 2, "NEW_AMOUNT_CAN_MERGE_EXISTING_GROUP_PRICE_LINE");
            // Product navigation is not the same as adding a product. It must
            // disarm the previous repeat target.
            OpenSearch();
            CloseSearch();
            SendKeyDown(Key.V);
            QaStore.Require(_cart.First().Quantity == 3, "SEARCH_NAVIGATION_DISARMS_OPEN_SALE_REPEAT");
            // Historical quick-sales stay visible under the original category
            // even after products are moved into a display group.
            var historicalSale = new SaleRecord { Total = 1230m, Lines = [new() { Ean = "", Name = "ÉDESSÉG", OriginalPrice = 250m, Quantity = 1 }, new() { Ean = "", Name = "VEGYES CIKKEK", OriginalPrice = 490m, Quantity = 2 }] };
            // Quick-sale lines carry an empty EAN, so the groups are checked by line name. ÉDESSÉG
            // must report quantity 1 and VEGYES CIKKEK quantity 2.
            var revenue = OverviewGroupRevenue.Calculate(new[] { historicalSale }, new[] { new Product { Ean = "A", Category = "ÉDESSÉG" }, new Product { Ean = "B", Category = "VEGYES CIKKEK" } });
            QaStore.Require(revenue.Single(x => x.Name == "ÉDESSÉG").Quantity == 1m && revenue.Single(x => x.Name == "VEGYES CIKKEK").Quantity == 2m && revenue.All(x => !x.Name.Contains("phân nhóm")), "HISTORICAL_QUICK_SALES_GROUP_UNDER_ORIGINAL_SOLD_CATEGORY");
            var photoTile = new Product { Ean = "NOEAN:QA", Name = "Photo tile", Price = 120m, Category = "ÉDESSÉG" };
            var photoViewChanged = false;
            // The handler records whether setting ImagePath raises a change notification for
            // HasTileBackground.
            photoTile.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Product.HasTileBackground)) photoViewChanged = true; };
            photoTile.ImagePath = "pack://application:,,,/Assets/DRS.jpg";
            QaStore.Require(photoViewChanged && photoTile.HasTileBackground, "NO_CODE_IMAGE_CHANGE_UPDATES_BACKGROUND_BINDING");
            // The tile is added temporarily, with its category selected and the scanner box
            // cleared. Once the screenshot is taken, it is removed and the previous category is
            // put back.
            var oldCategory = _category; _products.Add(photoTile); _category = photoTile.Category; ScannerBox.Clear(); RefreshProducts();
            await Task.Delay(100); UpdateLayout();
            QaStore.Require(ProductList.Items.Contains(photoTile), "PHOTO_NO_CODE_TILE_IS_SHOWN_IN_ITS_GROUP");
            CaptureQaPresentation((FrameworkElement)Content, "no-code-photo-background");
            _products.Remove(photoTile); _category = oldCategory; RefreshProducts();
            // PaymentOutcome is forced to CAPTURED for the cash checks and put back in the inner
            // finally.
            var priorOutcome = Jallavan.QaCheckout.QaSession.PaymentOutcome;
            try
            {
                Jallavan.QaCheckout.QaSession.PaymentOutcome = "CAPTURED";
                var paymentLines = new List<CartLine> { new() { Ean = "0000000000001", Name = "QA unit", OriginalPrice = 123m, Quantity = 1 } };
                var paymentSaleId = "SPACE-" + Guid.NewGuid().ToString("N");
                var payment = new PaymentWindow(paymentLines, 0m, 123m, paymentSaleId, null, false) { Owner = this };
                payment.Show(); await Task.Delay(60);
                // Worked case: 1050 received against a total of 123 gives 1050 - 123 = 927 change.
                // Space must be marked handled, so no space character reaches the cash box.
                payment.CashInput.Text = "1050"; payment.CashInput.Focus();
                var firstSpace = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(payment), Environment.TickCount, Key.Space) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
                payment.CashInput.RaiseEvent(firstSpace);
                QaStore.Require(firstSpace.Handled && payment.CompletedSale is { CashReceived: 1050m, Change: 927m }, "SPACE_WHILE_CASH_INPUT_FOCUSED_COMMITS_MOCK_SALE_WITHOUT_INSERTING_SPACE");
                // Comparing the sales count before and after ConfirmForQa shows that a second
                // confirm stores no extra sale.
                var salesAfterFirst = Jallavan.QaCheckout.QaSession.Store.Count("sales");
                payment.ConfirmForQa();
                QaStore.Require(Jallavan.QaCheckout.QaSession.Store.Count("sales") == salesAfterFirst, "REPEATED_CONFIRM_CANNOT_DUPLICATE_SPACE_PAYMENT");
                if (payment.IsVisible) payment.Close();
                // Exercise the denomination buttons: accumulate 1,000 + 500, fire Space
                // once on the confirm button, and make one replay attempt do nothing.
                var denominationLines = new List<CartLine> { new() { Ean = "0000000000001", Name = "QA unit", OriginalPrice = 123m, Quantity = 1 } };
                var denominationSaleId = "DENOM-SPACE-" + Guid.NewGuid().ToString("N");
                var denominationPayment = new PaymentWindow(denominationLines, 0m, 123m, denominationSaleId, null, false) { Owner = this };
                denominationPayment.Show(); await Task.Delay(60);
                // Denomination buttons are found among the layout children by their 1000 and 500
                // captions. Each one is focused before its click, and focus must end on the
                // confirm button.
                var denominations = LayoutChildren<Button>(denominationPayment).Where(b => b.Content?.ToString() is "1000" or "500").ToArray();
                foreach (var amount in new[] { "1000", "500" })
                {
                    var button = denominations.Single(b => b.Content?.ToString() == amount);
                    button.Focus();
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                QaStore.Require(denominationPayment.CashInput.Text == "1500" && Keyboard.FocusedElement == denominationPayment.ConfirmButton, "DENOMINATIONS_ACCUMULATE_AND_RETURN_FOCUS_TO_CONFIRM");
                var firstDenominationSpace = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(denominationPayment), Environment.TickCount, Key.Space) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
                denominationPayment.ConfirmButton.RaiseEvent(firstDenominationSpace);
                // Worked case: 1000 + 500 = 1500 received against 123 gives 1500 - 123 = 1377
                // change.
                QaStore.Require(firstDenominationSpace.Handled && denominationPayment.CompletedSale is { CashReceived: 1500m, Change: 1377m }, "SPACE_AFTER_DENOMINATIONS_COMMITS_ONCE_WITH_CORRECT_CHANGE");
                var salesAfterDenominationSpace = Jallavan.QaCheckout.QaSession.Store.Count("sales");
                denominationPayment.ConfirmForQa();
                QaStore.Require(Jallavan.QaCheckout.QaSession.Store.Count("sales") == salesAfterDenominationSpace, "DENOMINATION_SPACE_CONFIRM_REPLAY_DOES_NOT_DUPLICATE");
                // 1250 Forint payable, cash received assembled as
                // 1,000 + 500 = 1,500, change 250.
                var exampleLines = new List<CartLine> { new() { Name = "Example", OriginalPrice = 1250m, Quantity = 1 } };
                // A separate window with a total of 1250 checks the change text and that confirm
                // is enabled once the buttons are clicked.
                var example = new PaymentWindow(exampleLines, 0m, 1250m, "DENOM-EXAMPLE", null, false) { Owner = this };
                example.Show(); await Task.Delay(30);
                foreach (var amount in new[] { "1000", "500" })
                    LayoutChildren<Button>(example).Single(b => b.Content?.ToString() == amount).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                QaStore.Require(example.CashInput.Text == "1500" && example.ChangeText.Text.Contains("250") && example.ConfirmButton.IsEnabled, "DENOMINATIONS_1000_PLUS_500_FOR_1250_SHOW_250_CHANGE");
                example.Close();
            }
            finally { Jallavan.QaCheckout.QaSession.PaymentOutcome = priorOutcome; }
        }
        finally
        {
            // The previous package path and cart lines come back regardless of which check failed,
            // and the totals are recomputed from the restored cart.
            qaPackagePath = previousPackage;
            _cart.Clear(); foreach (var line in previousCart) _cart.Add(line);
            ResetNumericInput(); RefreshTotals();
        }
    }

    /// <summary>
    /// Uses the Windows keyboard-layout calls wrapped by ScannerKeyboard to show that scanner input
    /// decodes with English key positions while the Hungarian layout is loaded. It also shows that
    /// ScannerKeyBuffer accepts only fast bursts. Results go to the assert callback as a
    /// description and a pass flag, so whether a failure stops the run is up to the callback.
    /// </summary>
    void VerifyScannerKeyboardForQa(Action<string, bool> assert)
    {
        // The current thread's layout is read first, so the last assert can show that loading the
        // two layouts did not switch the active one.
        var original = ScannerKeyboard.GetKeyboardLayout(0);
        var hungarian = ScannerKeyboard.LoadKeyboardLayout("0000040E", 0x80);
        // HunKey turns a scan code into the Hungarian layout's virtual key. Maps then asks
        // Translate for the character, with or without Shift, and compares it to the expected one.
        uint HunKey(uint scan) => ScannerKeyboard.MapVirtualKeyEx(scan, 3, hungarian);
        bool Maps(uint scan, bool shift, char expected)
            => ScannerKeyboard.Translate(HunKey(scan), hungarian, shift, false, out var actual) && actual == expected;
        var english = ScannerKeyboard.LoadKeyboardLayout("00000409", 0x80);
        assert("Windows Hungarian and English keyboard maps are available", hungarian != 0 && english != 0);
        // These are physical scanner scan codes. HUN zero decodes as zero
        // instead of ö; Y/Z follow English.
        assert("HUN physical scanner zero decodes as zero instead of ö", Maps(0x0B, false, '0'));
        assert("HUN scanner Y and Z retain English positions", Maps(0x15, false, 'y') && Maps(0x2C, false, 'z'));
        assert("scanner uppercase is preserved independently of HUN text layout", Maps(0x15, true, 'Y') && Maps(0x2C, true, 'Z'));
        assert("scanner separators decode using English positions", Maps(0x0C, false, '-') && Maps(0x0C, true, '_') && Maps(0x35, false, '/') && Maps(0x27, true, ':'));
        var keyBuffer = new ScannerKeyBuffer();
        var time = 1000L;
        // Each digit becomes its English scan code and then the Hungarian virtual key for that
        // same physical key, like a scanner sending keys under a Hungarian layout. Ten keys at 5
        // ms steps span 1000 to 1045, i.e. 45 ms.
        foreach (var ch in "5990120000")
        {
            var normal = ScannerKeyboard.MapVirtualKeyEx(ch, 0, english);
            keyBuffer.Capture(KeyInterop.KeyFromVirtualKey((int)HunKey(normal)), ModifierKeys.None, time, hungarian);
            time += 5; // qualifies as one fast scanner burst
        }
        assert("HUN keyboard burst preserves leading interior and repeated zeroes", keyBuffer.Take() == "5990120000");
        // The same ten keys at 120 ms steps span 2000 to 3080, and this time Take must return
        // null.
        time = 2000L;
        foreach (var ch in "5990120000")
        {
            var normal = ScannerKeyboard.MapVirtualKeyEx(ch, 0, english);
            keyBuffer.Capture(KeyInterop.KeyFromVirtualKey((int)HunKey(normal)), ModifierKeys.None, time, hungarian);
            time += 120; // ordinary typing must not be guessed as a scanner scan
        }
        assert("slow keyboard typing is not treated as a scanner burst", keyBuffer.Take() is null);
        assert("scanner decoding never activates another Windows keyboard layout", original == ScannerKeyboard.GetKeyboardLayout(0));
    }

    /// <summary>
    /// Builds the mode text first, then drains only while the mock link is online; a drain failure
    /// replaces the mode with its message. Pending is read after the drain, so both texts show what
    /// is left in the queue.
    /// </summary>
    void QaStatus()
    {
        string mode = Jallavan.QaCheckout.QaSession.Central.Online ? "QA MOCK ONLINE" : "QA MOCK OFFLINE";
        try { if (Jallavan.QaCheckout.QaSession.Central.Online) Jallavan.QaCheckout.QaSession.Store.Drain(Jallavan.QaCheckout.QaSession.Central); }
        catch (Exception ex) { mode = "QA PENDING: " + ex.Message; }
        ConnectionText.Text = mode + " / " + Jallavan.QaCheckout.QaSession.Store.Pending;
        ConnectionText.ToolTip = "QA mock link only. Click to toggle offline/online; no network socket.";
        smokeStatus.Text = "SYNTHETIC QA ONLY | local Sales " + Jallavan.QaCheckout.QaSession.Store.Count("sales") + " | mock Central " + Jallavan.QaCheckout.QaSession.Central.Sales + " | pending " + Jallavan.QaCheckout.QaSession.Store.Pending + " | receipt spool only, NO DEVICE / BANK / LIVE DATA";
    }
    /// <summary>
    /// The event's delegate receives a CentralQaCatalogue.WebTestReply.
    /// </summary>
    event Action<Jallavan.M2.CentralQaCatalogue.WebTestReply>? WebshopChanged;
}
