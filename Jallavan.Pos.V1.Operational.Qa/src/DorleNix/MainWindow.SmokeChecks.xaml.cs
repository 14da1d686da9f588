/*
 * Drives the existing MainWindow through a scripted QA session and records each check that holds.
 * It first compares the loaded products with the persisted catalogue cache. A restarted session
 * then checks durable sales and stock and exits. Otherwise it runs in order: barcode and keyboard
 * input, cart and payment outcomes, offline queueing and replay against the mock Central, denied
 * side effects, cart-line sign rules, popups, the unknown-barcode dialog, companion recovery,
 * product editor flows and accent-insensitive search. Many checks rely on cart, sales and pending
 * counts left by earlier ones, so the steps cannot be reordered freely. The first failed check
 * stops the run, writes a FAIL result and exits with code 76.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jallavan.M2;
using static Jallavan.M2.CentralQaCatalogue;
using Jallavan.QaCheckout;

namespace DorleNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Is async void, so nothing awaits it. Every failure must therefore be caught by the outer
        /// catch below, which turns it into a result file and an exit code.
        /// </summary>
        private async void RunSmokeChecks()
        {
            // Is shared by Assert, Throws and the delegated checkers, and is extended by the store
            // tests. Its count and contents go into whichever result file the run writes.
            var pass = new List<string>();
            // A check either holds, and its name joins the passed list, or ends the run.
            void Assert(string name, bool condition)
            {
                // The message names the failed check. The outer catch records it as the run's
                // error.
                if (!condition) throw new InvalidOperationException("QA_CHECK_FAILED: " + name);
                pass.Add(name);
            }
            // The action must throw; one that completes fails the run.
            void Throws(string name, Action action)
            {
                // Any exception type counts as the expected failure, including one raised for an
                // unrelated reason.
                try { action(); }
                catch { pass.Add(name); return; }
                // Also escapes to the outer catch and fails the whole run.
                throw new InvalidOperationException("QA_EXPECTED_FAILURE_DID_NOT_OCCUR: " + name);
            }
            // The legacy back-office sync is a side effect, so in a QA session starting it is denied.
            void SyncService_Legacy_ShouldNotStart_InThisSession()
            {
                // Denial is requested before the start, so the later legacy synchronization Throws
                // check passes only when this start throws.
                Smoke.DenySideEffect();
                _sync.Start(_products);
            }
            // A scanned code goes through the same path as a completed scanner burst.
            void Scan(string code) => ProcessBarcode(code);
            // A key press as the keyboard sends it: the key event, then its text.
            void Press(Key key, string text)
            {
                // The key-down goes first, then the text. The text event targets SearchOpenButton,
                // the control that holds focus during the checks.
                SendKeyDown(key);
                Window_PreviewTextInput(this, new TextCompositionEventArgs(
                    Keyboard.PrimaryDevice,
                    new TextComposition(InputManager.Current, SearchOpenButton, text))
                { RoutedEvent = TextCompositionManager.PreviewTextInputEvent });
            }
            try
            {
                // On a fresh run the seeding makes 4 requests. A resumed run makes none, because
                // the data is already durable.
                Assert("existing MainWindow renders M4 catalogue bridge with empty idle browser",
                       _products.Count == 6
                       && SmokeSeed.Requests == (CandidatePaths.Resuming ? 0 : 4)
                       && ProductList.Items.Count == 0);
                // Each cached row's JSON payload is parsed and keyed by EAN. ToDictionary throws
                // on a duplicate EAN, and that fails the run through the outer catch.
                var cache = new CatalogueStore(CandidatePaths.Root).Read();
                var cachedInputs = cache.Rows.Select(row =>
                {
                    using var document = JsonDocument.Parse(row.Payload);
                    return ProjectionAcceptance.ReadInput(document.RootElement);
                }).ToDictionary(item => item.Identity.Ean);
                Assert("checkout product identities and DRS authority match persisted cache",
                       QaSession.Store.Products.Values.All(product =>
                       {
                           // The indexer throws when a checkout product has no cached row, so a
                           // missing row fails the run as well as a mismatch does.
                           var cached = cachedInputs[product.Ean];
                           return product.Id == cached.Identity.ProductId
                               && product.Price == cached.Product.SellingPriceBrutto
                               && product.DrsConfig == cached.Product.DrsConfigurationId
                               && product.Fee == cached.DrsFee
                               && product.DrsUnits == cached.Product.DrsQuantityPerMerchandiseUnit;
                       }));
                // The legacy synthetic DRS code must not be resolvable by EAN at all.
                Assert("legacy synthetic DRS EAN excluded", !_byEan.ContainsKey("00000005000000"));

                // Only the second start on the same candidate root takes this branch. It checks
                // durability, writes resume-tests.json and exits with 0 without running the rest.
                if (CandidatePaths.Resuming)
                {
                    Assert("WPF restart reloads durable Sales", _sales.Count > 0 && _sales.Count == QaSession.Store.Count("sales"));
                    Assert("WPF restart stock equals durable projection", _products.All(x => x.Stock == QaSession.Store.Stock(x.Ean)));
                    // The Central sale count is taken before QaStatus, so any replay that adds a
                    // duplicate raises it and fails the next check.
                    int replayedCount = QaSession.Central.Sales;
                    QaStatus();
                    Assert("WPF restart does not duplicate accepted Sales",
                           QaSession.Central.Sales == replayedCount && QaSession.Store.Pending == 0);
                    File.WriteAllText(Path.Combine(CandidatePaths.Root, "resume-tests.json"),
                        JsonSerializer.Serialize(new { status = "PASS", passed = pass.Count, tests = pass }));
                    await Task.Delay(500);
                    Application.Current.Shutdown(0);
                    return;
                }

                // A name search is run by setting the scanner box text and refreshing. Both
                // primary products carry the name, so two rows are expected.
                ScannerBox.Text = "QA Bottle";
                RefreshProducts();
                Assert("legacy name search retains both primary products", ProductList.Items.OfType<Product>().Count() == 2);
                // Searching for the full 13-digit code with its leading zeros must narrow the list
                // to one row.
                ScannerBox.Text = "0000000000001"; RefreshProducts();
                Assert("leading-zero EAN search", ProductList.Items.Count == 1);
                ScannerBox.Clear();
                // Waits until queued dispatcher work at ApplicationIdle priority has run, so the
                // cleared search state settles before focus moves and typing starts.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                Keyboard.Focus(SearchOpenButton);
                // The 200 ms wait lets the burst commit on its own after idle, with no terminating
                // key.
                TypeDigits("0000000000001"); await Task.Delay(200);
                Assert("isolated EAN needs no Enter or Tab", _cart.Count == 1 && _cart.Single().Quantity == 1);
                // The cart, totals and numeric input are reset so each burst check starts from an
                // empty basket.
                _cart.Clear(); RefreshTotals(); ResetNumericInput();
                // Two 13-digit codes are joined here. "0000000000001" adds one unit, and the
                // package code "0090000000002" adds product "0000000000002" with quantity 6.
                TypeDigits("00000000000010090000000002"); await Task.Delay(200);
                Assert("suffixless joined unit and PackageEAN resolve once after idle",
                       _cart.Count == 2
                           && _cart.Single(x => x.Ean == "0000000000001").Quantity == 1
                           && _cart.Single(x => x.Ean == "0000000000002").Quantity == 6);
                _cart.Clear(); RefreshTotals(); ResetNumericInput();
                // The same 13-digit code arrives twice in one burst. Both units must be kept,
                // giving one line with quantity 2.
                TypeDigits("00000000000010000000000001"); await Task.Delay(200);
                Assert("suffixless identical consecutive scans preserve both units",
                       _cart.Count == 1 && _cart.Single().Quantity == 2);
                _cart.Clear(); RefreshTotals(); ResetNumericInput();
                // An 8-digit unknown prefix comes before a known 13-digit code. The burst is
                // rejected whole: the known suffix is not added, and the quantity field stays at
                // "0".
                TypeDigits("777777770000000000001"); await Task.Delay(200);
                Assert("invalid joined burst does not add a known suffix or change quantity",
                       _cart.Count == 0 && QuantityInput.Text == "0");
                // "12345678" is both an exact known code and the join "1234" + "5678". Resolve
                // must return null rather than pick one reading.
                Assert("ambiguous exact versus concatenated match rejected",
                       BarcodeBurst.Resolve("12345678", code => code is "1234" or "5678" or "12345678", false) is null);
                // The split need not use equal lengths: "001237654321" becomes the 5-digit "00123"
                // and the 7-digit "7654321".
                Assert("different barcode lengths supported",
                       BarcodeBurst.Resolve("001237654321", code => code is "00123" or "7654321", false)?.SequenceEqual(new[] { "00123", "7654321" }) == true);
                // The digits are captured with timestamps 200 apart, slower than a scanner. They
                // are read as typed quantity "12" and add nothing to the cart.
                CaptureBarcodeDigit('1', 1000);
                CaptureBarcodeDigit('2', 1200);
                await Task.Delay(200);
                Assert("slow keyboard digits use numeric input", QuantityInput.Text == "12" && _cart.Count == 0);
                ResetNumericInput();
                // Manual quantity mode keeps even rapid digits numeric. It is switched off again
                // at once, so later bursts are read as scans.
                _manualQuantityMode = true;
                TypeDigits("12345");
                _manualQuantityMode = false;
                Assert("rapid manual quantity remains numeric",
                       TryParseNumericInput(out var rapidQuantity) && rapidQuantity == 12345M && _cart.Count == 0);
                ResetNumericInput();
                // Search is opened only for the routing check and closed straight after, before
                // focus returns to the search button.
                OpenSearch();
                // With search open, digits, plus and Tab must reach the editor. SendKeyDown must
                // report them as unhandled, and the barcode burst must stay empty.
                Assert("search digit, plus and Tab keep normal editor routing",
                       !SendKeyDown(Key.D1) && !SendKeyDown(Key.OemPlus) && !SendKeyDown(Key.Tab) && !_barcodeBurst.HasInput);
                CloseSearch();
                Keyboard.Focus(SearchOpenButton);

                // Adds a unit code, a package code, two signed codes and one more code, which must
                // give five separate lines. Only the package line carries quantity 6.
                Scan("0000000000001"); Scan("0090000000002"); Scan("999990099999"); Scan("999990099998"); Scan("0000000000005");
                Assert("scanner/package/signed/zero cart unchanged", _cart.Count == 5 && _cart.Single(x => x.Ean == "0000000000002").Quantity == 6 && Total == 1333M);
                // The DRS product adds exactly one DRS line with a 75 DRS total. The basket total
                // rises by 325, from 1333 to 1658.
                Scan("0000000000006");
                Assert("explicit native DRS75 through M4 rendered once", _cart.Count(x => x.IsDrs) == 1 && DrsTotal == 75M && Total == 1658M);
                // Lines with a negative catalogue price are return lines. None of them may be DRS
                // or carry a DRS fee.
                Assert("bottle returns remain non-DRS", _cart.Where(x => x.OriginalPrice < 0).All(x => !x.IsDrs && !x.HasDrsFee));

                // Central goes offline before payment, so the captured sale must queue locally and
                // not reach Central.
                QaSession.Central.Online = false; OpenPayment(); Assert("original payment dialog opens", _payment != null && _payment.IsVisible);
                // The payment outcomes are tried in order: pending, then declined, then captured.
                // Only the captured confirmation may commit a Sale, and the two before it must
                // leave the sales table empty.
                QaSession.PaymentOutcome = "PENDING"; _payment.ConfirmForQa(); Assert("pending payment cannot create Sale", _payment.CompletedSale == null && QaSession.Store.Count("sales") == 0);
                QaSession.PaymentOutcome = "DECLINED"; _payment.ConfirmForQa(); Assert("declined payment cannot create Sale", QaSession.Store.Count("sales") == 0);
                // After a capture, the dialog reference is cleared and the cart is emptied only
                // once the Sale is stored.
                QaSession.PaymentOutcome = "CAPTURED"; _payment.ConfirmForQa(); Assert("cash completion commits before clearing cart", _payment == null && _cart.Count == 0 && QaSession.Store.Count("sales") == 1 && _sales.Count == 1);
                // One sale must produce one receipt and one outbox row, and must lower stock for
                // the sold codes. The expected stock figures follow from the seeded stock minus
                // the sold lines.
                Assert("Sale/receipt/outbox/inventory atomic", QaSession.Store.Count("receipts") == 1 && QaSession.Store.Count("outbox") == 1 && QaSession.Store.Stock("0000000000002") == 6 && QaSession.Store.Stock("999990099999") == 11);
                Assert("offline queue durable and Central untouched", QaSession.Store.Pending == 1 && QaSession.Central.Sales == 0);
                // Single also fails the run if more or fewer than one Sale was stored.
                var saved = QaSession.Store.Sales().Single();
                Assert("receipt contains signed lines and DRS", QaSession.Store.Receipt(saved.Id).Contains("-140") && QaSession.Store.Receipt(saved.Id).Contains("DRS"));
                // The envelope is built twice from the same Sale. Both builds must carry the same
                // non-empty OperationId, which lets Central recognise a replay. Each line's
                // product ID and price must match the cache, and the package line's quantity must
                // equal the cached package multiplier.
                var replayEnvelope = QaSession.Store.Envelope(saved);
                Assert("WPF checkout carries cached Product ID, package quantity, price and stable operation",
                       replayEnvelope.Contract.OperationId != Guid.Empty
                       && replayEnvelope.Contract.OperationId == QaSession.Store.Envelope(saved).Contract.OperationId
                       && replayEnvelope.Contract.Lines.All(line => line.ProductId == cachedInputs[line.Barcode].Identity.ProductId
                           && line.BaseUnitPriceBrutto == cachedInputs[line.Barcode].Product.SellingPriceBrutto)
                       && replayEnvelope.Contract.Lines.Any(line => line.Barcode == "0000000000002"
                           && line.Quantity == cachedInputs[line.Barcode].Identity.PackageMultiplier));

                // Printing twice must leave the sale count and stock unchanged.
                var beforeReprint = QaSession.Store.Count("sales"); QaSession.Print(saved); QaSession.Print(saved);
                Assert("reprint creates no Sale or stock effect", QaSession.Store.Count("sales") == beforeReprint && QaSession.Store.Stock("0000000000002") == 6);
                // With DropAfterCommit set, Central commits the sale but the acknowledgement is
                // lost. Drain must throw, Central then holds 1 sale, and the local copy stays
                // pending.
                QaSession.Central.Online = true; QaSession.Central.DropAfterCommit = true;
                Throws("lost ACK after server commit surfaced", () => QaSession.Store.Drain(QaSession.Central));
                Assert("lost ACK does not clear pending", QaSession.Store.Pending == 1 && QaSession.Central.Sales == 1);
                // QaStatus reconnects and replays the pending sale. Central already holds it, so
                // its count stays at 1 and the local queue empties.
                QaStatus();
                Assert("reconnect replay accepted exactly once", QaSession.Store.Pending == 0 && QaSession.Central.Sales == 1 && QaSession.Central.Stock("0000000000002") == 6);
                // The stored body is sent straight to Central twice with its hash. Both results
                // must be marked as replays with the same positive sequence.
                var body = (string)QaSession.Store.Scalar("SELECT body FROM sales WHERE id=$id", ("$id", saved.Id))!;
                var firstReplay = QaSession.Central.Accept(body, QaStore.Hash(body));
                var secondReplay = QaSession.Central.Accept(body, QaStore.Hash(body));
                Assert("mock Central returns stable positive cursor on replay",
                       firstReplay.Replayed && firstReplay.Sequence > 0 && secondReplay == firstReplay);
                // After the replay, every cached EAN must show the same stock locally and at
                // Central.
                Assert("local and mock Central inventory agree after replay",
                       QaSession.Store.Products.Keys.All(ean => QaSession.Store.Stock(ean) == QaSession.Central.Stock(ean)));
                // Records the cache digest, operation ID, replay cursor and sale total together,
                // so the reconciliation can be traced in the event log.
                Smoke.Event("CHECKOUT_CACHE_RECONCILED", new
                {
                    cache = cache.Header.Digest,
                    operation = replayEnvelope.Contract.OperationId,
                    cursor = firstReplay.Sequence,
                    total = saved.Total,
                    mode = "SYNTHETIC_HTTP_AND_CENTRAL_MOCK"
                });
                // Adds one unit, makes the printer fail, and pays by card. The Sale must still
                // complete, with the card payment label.
                Scan("0000000000001"); QaSession.PrinterFails = true; OpenPayment(); _payment.SetCardForQa(); _payment.ConfirmForQa();
                Assert("mock card completes independently of printer failure", _payment == null && _cart.Count == 0 && QaSession.Store.Count("sales") == 2 && QaSession.Store.Sales().Last().PaymentMethod == "Bankkártya");
                var failed = QaSession.Store.Sales().Last();
                // The receipt of the card sale must stay in FAILED state so it can be printed
                // again later.
                Assert("failed receipt remains actionable", (string)QaSession.Store.Scalar("SELECT state FROM receipts WHERE sale_id=$id", ("$id", failed.Id))! == "FAILED");
                // With the printer restored, printing recovers the receipt without adding a Sale.
                QaSession.PrinterFails = false; QaSession.Print(failed);
                Assert("receipt recovery is not another payment/Sale", QaSession.Store.Count("sales") == 2);
                // QaStatus syncs the second Sale. Central must hold exactly 2 sales and nothing
                // may stay pending.
                QaStatus();
                Assert("second Sale sync exactly once", QaSession.Central.Sales == 2 && QaSession.Store.Pending == 0);
                Throws("physical printer path denied", () => ReceiptPrinter.PrintText("QA", false));
                Throws("raw printer path denied", () => RawPrinter.PrintDefault("QA"));
                Throws("legacy synchronization remains denied", () => SyncService_Legacy_ShouldNotStart_InThisSession());
                // Only InvalidOperationException counts as denial. Any other exception from
                // creating or calling the client escapes to the outer catch and fails the run.
                bool denied = false; try { using var c = PosAccount.Client(); await c.GetAsync("health"); } catch (InvalidOperationException) { denied = true; }
                Assert("network denied before socket", denied);

                // A negative price with quantity 1 credits the basket: the total is -100 and the
                // line counts as a negative amount.
                var negative = new CartLine { Name = "Signed price", OriginalPrice = -100M, Quantity = 1 };
                Assert("negative catalogue price positive quantity credits basket",
                       negative.Total == -100M && negative.IsNegativeAmount);
                // A negative quantity flips the sign: -100 × -1 = 100, and the line no longer
                // counts as negative.
                negative.Quantity = -1;
                Assert("negative catalogue price negative quantity charges basket",
                       negative.Total == 100M && !negative.IsNegativeAmount);
                // Setting a 20% discount on a negative-price line is undone, so DiscountPercent
                // reads 0 and the total stays -100.
                negative.Quantity = 1; negative.DiscountPercent = 20;
                Assert("negative catalogue price cannot be discounted",
                       negative.Total == -100M && negative.DiscountPercent == 0);
                // With a 20% cart discount, only the 500 line is reduced, to 400. Adding the
                // undiscounted -100 line gives 300.
                Assert("cart discount excludes negative catalogue price",
                       CheckoutAmounts.Total(new[] { negative, new CartLine { OriginalPrice = 500, Quantity = 1 } }, 20, true) == 300);
                Assert("negative catalogue price survives held cart clone",
                       negative.Clone().OriginalPrice == -100M && negative.Clone().Total == -100M);
                // The line is added directly, and removal is driven through the handler with a
                // button whose DataContext is the line, as the X button would be.
                _cart.Add(negative);
                RemoveLine_Click(new Button { DataContext = negative }, new RoutedEventArgs());
                Assert("negative catalogue price line can be removed with X",
                       !_cart.Contains(negative));
                // Popup rectangle 200..600 by 200..500 inside a window of 0..1000 by 0..800. The
                // point (1100, 500) falls outside the window, so the popup is not dismissed.
                Assert("popup desktop click keeps window", !PopupDismissal.IsDismissArea(
                    1100, 500, new Rect(200, 200, 400, 300), new Rect(0, 0, 1000, 800)));
                // (100, 500) is inside the window but left of the popup, so the click dismisses
                // it.
                Assert("popup click inside POS outside popup dismisses", PopupDismissal.IsDismissArea(
                    100, 500, new Rect(200, 200, 400, 300), new Rect(0, 0, 1000, 800)));
                // (250, 250) is inside the popup rectangle, so it stays open.
                Assert("popup click inside popup keeps window", !PopupDismissal.IsDismissArea(
                    250, 250, new Rect(200, 200, 400, 300), new Rect(0, 0, 1000, 800)));
                // Of six fixture orders, only the test order in ACCEPTED state counts. PICKING and
                // READY count as processing, and completed, cancelled and non-test orders are
                // excluded, leaving 1.
                Assert("new order badge excludes processing completed cancelled and non test records",
                    NewWebshopOrderCount(new TestWebPage(
                        "TEST", false, false, "fixture",
                        [
                            new() { State = "ACCEPTED", IsTest = true },
                            new() { State = "PICKING", IsTest = true },
                            new() { State = "READY", IsTest = true },
                            new() { State = "COMPLETED", IsTest = true },
                            new() { State = "CANCELLED", IsTest = true },
                            new() { State = "ACCEPTED", IsTest = false }
                        ])) == 1);
                Assert("webshop order colours follow workflow",
                    WebshopStateBrushConverter.Colour("ACCEPTED") == "#F04761"
                    && WebshopStateBrushConverter.Colour("PICKING") == "#ED9B35"
                    && WebshopStateBrushConverter.Colour("READY") == "#D8BB32"
                    && WebshopStateBrushConverter.Colour("COMPLETED") == "#2FA66A");

                // One unit is added and the first non-DRS line gets a 10% discount. The serialised
                // EAN, quantity, price and discount become the basket baseline compared through
                // the later dialog, recovery and editor checks.
                Scan("0000000000001");
                _cart.First(x => !x.IsDrs).DiscountPercent = 10;
                var basketBeforeUnknown = JsonSerializer.Serialize(_cart.Select(x => new { x.Ean, x.Quantity, x.OriginalPrice, x.DiscountPercent }));
                // The dialog is shown without blocking and assigned to _newBarcode, so it is the
                // open unknown-barcode dialog during the scans below.
                var unknownGate = new NewBarcodeDialog("NEW-FIXTURE-CODE", true) { Owner = this };
                _newBarcode = unknownGate;
                unknownGate.Show();
                // The short wait lets the shown window become visible before its dismissal is
                // tested.
                await Task.Delay(60);
                Assert("unknown barcode cannot dismiss by outside click",
                    !PopupDismissal.TryDismiss(unknownGate) && unknownGate.IsVisible);
                // Close is called directly, yet the dialog must stay visible, because only its own
                // buttons may decide it.
                unknownGate.Close();
                Assert("unknown barcode requires explicit button even on window close",
                    unknownGate.IsVisible);
                // Escape, Enter, Tab and the digit 5 are raised as preview key-downs on the
                // dialog. These are keys a scanner can send as a suffix or as data.
                foreach (var scannerKey in new[] { Key.Escape, Key.Enter, Key.Tab, Key.D5 })
                    unknownGate.RaiseEvent(new KeyEventArgs(
                        Keyboard.PrimaryDevice, PresentationSource.FromVisual(unknownGate),
                        0, scannerKey) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
                Assert("scanner suffix and Escape do not decide unknown barcode",
                    unknownGate.IsVisible && !unknownGate.AddRequested);
                // Scans through the main path and the popup path, plus a direct add, all while the
                // dialog is open. The basket must match the baseline afterwards.
                ProcessBarcode("0000000000001");
                PopupScanned("0000000000002");
                AddProduct(_products.First(), 1);
                Assert("scans while unknown barcode is open preserve existing cart quantities prices and discounts",
                    basketBeforeUnknown == JsonSerializer.Serialize(_cart.Select(x => new { x.Ean, x.Quantity, x.OriginalPrice, x.DiscountPercent })));
                // Cancel is pressed by raising its Click event. Clearing _newBarcode afterwards
                // returns scan handling to the basket.
                unknownGate.CancelButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                _newBarcode = null;
                Assert("explicit cancel closes unknown barcode and keeps current cart",
                    !unknownGate.IsVisible && !unknownGate.AddRequested
                    && basketBeforeUnknown == JsonSerializer.Serialize(_cart.Select(x => new { x.Ean, x.Quantity, x.OriginalPrice, x.DiscountPercent })));
                // A fresh dialog is used for the add path, so the cancelled one's state cannot
                // affect this result.
                var addDialog = new NewBarcodeDialog("NEW-FIXTURE-CODE", true) { Owner = this };
                addDialog.Show();
                addDialog.AddButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert("explicit add closes unknown barcode with correct scanned code",
                    !addDialog.IsVisible && addDialog.AddRequested && addDialog.BarcodeText.Text == "NEW-FIXTURE-CODE");

                using (var recoveryStop = new CancellationTokenSource())
                {
                    var attempts = 0;
                    var restarts = 0;
                    // The first worker attempt throws, and the restart callback counts it. The
                    // second attempt cancels the token, which ends RunAsync. Expected: two
                    // attempts and one restart.
                    await CentralWatchRecovery.RunAsync(
                        token =>
                        {
                            attempts++;
                            if (attempts == 1)
                                throw new IOException("synthetic child failed");
                            recoveryStop.Cancel();
                            return Task.CompletedTask;
                        },
                        () => restarts++,
                        () => false,
                        recoveryStop.Token,
                        (_, _) => Task.CompletedTask);
                    Assert("failed catalogue companion is restarted without clearing basket",
                        attempts == 2 && restarts == 1 && basketBeforeUnknown == JsonSerializer.Serialize(
                            _cart.Select(x => new { x.Ean, x.Quantity, x.OriginalPrice, x.DiscountPercent })));
                }

                // The third callback returns true here. The worker must run only once, and the
                // restart callback throws if it is ever called, so any retry fails the run.
                var reloadAttempts = 0;
                await CentralWatchRecovery.RunAsync(token =>
                    {
                        reloadAttempts++;
                        return Task.CompletedTask;
                    },
                    () => throw new Exception("reload must not loop"),
                    () => true,
                    CancellationToken.None,
                    (_, _) => Task.CompletedTask);
                Assert("catalogue reload requirement is not retried blindly", reloadAttempts == 1);

                var webProduct = new Product
                {
                    Ean = "WEB-UI-PROOF",
                    Name = "Webshop UI proof",
                    Category = "QA",
                    Price = 100M,
                    Amount = 1,
                    Unit = "db",
                    Stock = 2
                };
                // A manager user on an existing product. The save callback only records the
                // webshop flag it receives and applies it to the product.
                var webEditor = new ProductEditorWindow(webProduct, false, new[] { "QA" }, new PosUser { Role = "manager" })
                {
                    Owner = this
                };
                bool? savedWebshop = null;
                webEditor.ConfigureCentralQa(["QA"], [], false, async values =>
                {
                    savedWebshop = values.Webshop;
                    webProduct.WebshopEnabled = values.Webshop;
                    await Task.CompletedTask;
                });
                // The waits after Show and after a save let the window load and let the
                // asynchronous save run before the checks.
                webEditor.Show();
                await Task.Delay(40);
                Assert("connected manager editor can select webshop", webEditor.WebshopToggle.IsEnabled);
                webEditor.WebshopToggle.IsChecked = true;
                webEditor.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Task.Delay(50);
                // After the save, the editor stays open for label printing. It is marked Saved and
                // its save button is disabled until something changes.
                Assert("saved connected product stays open for price label",
                    savedWebshop == true && webProduct.WebshopEnabled
                    && webEditor.Saved && webEditor.IsVisible
                    && !webEditor.SaveButton.IsEnabled);
                Assert("saved editor retains values for immediate label printing",
                    webEditor.ReadQaEditorValues().Name == "Webshop UI proof"
                    && webEditor.ReadQaEditorValues().Price == 100M);
                // The editor is closed here, but the later basket-sensitivity check still reads
                // its values.
                webEditor.DismissUnchanged();

                // A second editor on the same product must start from the webshop flag the first
                // save stored.
                var reopenedWeb = new ProductEditorWindow(webProduct, false, new[] { "QA" }, new PosUser { Role = "manager" })
                {
                    Owner = this
                };
                reopenedWeb.ConfigureCentralQa(["QA"], [], false, async values =>
                {
                    savedWebshop = values.Webshop;
                    webProduct.WebshopEnabled = values.Webshop;
                    await Task.CompletedTask;
                });
                reopenedWeb.Show();
                await Task.Delay(40);
                Assert("reopened manager editor keeps webshop checked",
                    reopenedWeb.WebshopToggle.IsChecked == true);
                reopenedWeb.WebshopToggle.IsChecked = false;
                reopenedWeb.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Task.Delay(40);
                // Unticking the webshop box must change only that flag. Price, amount, stock and
                // name keep their earlier values.
                Assert("connected manager can uncheck without changing product metadata",
                    savedWebshop == false && !webProduct.WebshopEnabled
                    && webProduct.Price == 100M && webProduct.Amount == 1M
                    && webProduct.Stock == 2M && webProduct.Name == "Webshop UI proof");
                reopenedWeb.DismissUnchanged();

                // Here the editor is created for a new product. After the first save, its EAN box
                // must become read-only.
                var newEditor = new ProductEditorWindow(new Product { Ean = "NEW-LABEL-777", Unit = "db", Amount = 1 },
                    true, new[] { "QA" }, new PosUser { Role = "manager" }) { Owner = this };
                int editorSaves = 0;
                newEditor.ConfigureCentralQa(["QA"], [], true, async _ =>
                {
                    editorSaves++;
                    await Task.CompletedTask;
                });
                newEditor.Show();
                await Task.Delay(30);
                newEditor.NameBox.Text = "New shelf label";
                newEditor.PriceBox.Text = "250";
                newEditor.CategoryBox.SelectedItem = "QA";
                newEditor.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Task.Delay(40);
                Assert("new product remains open with locked EAN after save",
                    newEditor.IsVisible && newEditor.Saved && newEditor.EanBox.IsReadOnly && editorSaves == 1);
                // The confirmed card carries price 270 and a different name, and is passed with
                // stock 4. The retained editor must show these confirmed values rather than the
                // typed draft of 250.
                var savedCardBeforeConflict = new Card(Guid.NewGuid(), "Confirmed label name", 270M, "QA",
                    "NEW-LABEL-777", false, null, 0M, 4M, 1M, "db", 2L, null, null, null, 0M, [], false,
                    null, null, null, 0M, 0M, false);
                newEditor.ConfirmCentralValues(savedCardBeforeConflict, 4M);
                Assert("retained label editor uses actual saved price and stock after concurrent changes",
                    newEditor.ReadQaEditorValues().Price == 270M
                    && newEditor.ReadQaEditorValues().ExactStock == 4M
                    && newEditor.ReadQaEditorValues().Name == "Confirmed label name");
                // A second save from the same editor counts as a separate save and keeps the newly
                // typed name.
                newEditor.NameBox.Text = "Updated shelf label";
                newEditor.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Task.Delay(40);
                Assert("second save in retained editor uses latest draft",
                    editorSaves == 2 && newEditor.IsVisible && newEditor.ReadQaEditorValues().Name == "Updated shelf label");
                newEditor.DismissUnchanged();

                // With unknown codes allowed, a mixed letter and digit code returns as one code
                // with its letters and case kept.
                Assert("alphanumeric burst keeps complete leading middle and trailing letters",
                    BarcodeBurst.Resolve("Ab2405211261Z", _ => false, allowUnknown: true)
                        ?.Single() == "Ab2405211261Z");
                ResetBarcodeBurst();
                Keyboard.Focus(SearchOpenButton);
                // Search is marked closed so the keys feed the barcode burst, not the editor.
                _searchOpen = false;
                foreach (var character in "ab2405211261z")
                {
                    // Digits map straight onto the D0..D9 keys by their offset from '0'.
                    if (char.IsDigit(character)) SendKeyDown(Key.D0 + (character - '0'));
                    else
                    {
                        // The letter's virtual key is mapped to a scan code under a fixed loaded
                        // layout. That scan code is mapped back to a virtual key under the current
                        // layout, as a physical key on that layout would send.
                        var language = ScannerKeyboard.LoadKeyboardLayout("00000409", 0x00000080);
                        var virtualKey = ScannerKeyboard.MapVirtualKeyEx(
                            ScannerKeyboard.MapVirtualKeyEx(char.ToUpperInvariant(character), 0, language),
                            3u, ScannerKeyboard.GetKeyboardLayout(0));
                        SendKeyDown(KeyInterop.KeyFromVirtualKey((int)virtualKey));
                        Window_PreviewTextInput(this, new TextCompositionEventArgs(
                            Keyboard.PrimaryDevice,
                            new TextComposition(InputManager.Current, SearchOpenButton, character.ToString()))
                        { RoutedEvent = TextCompositionManager.PreviewTextInputEvent });
                    }
                }
                // Take removes the burst text together with its case flag. The commit timer is
                // stopped so it does not fire into the steps that follow.
                var (sales, caseSensitive) = _barcodeBurst.Take();
                _scanCommitTimer.Stop();
                Assert("sales keyboard pipeline keeps original alphanumeric spelling",
                    sales == "ab2405211261z" && !caseSensitive);
                // Passing Assert lets the scanner keyboard checks join the passed list and fail
                // the run in the same way.
                VerifyScannerKeyboardForQa(Assert);

                // The package path, the cart and the quick-sale state are changed only inside the
                // try. The finally restores them even if a check fails.
                var priorQuickPath = qaPackagePath;
                qaPackagePath = "scanner-proof";
                var originalCart = _cart.ToArray();
                try
                {
                    ResetBarcodeBurst();
                    ResetNumericInput();
                    // "500" followed by "v" after short pauses makes a manual price line. The next
                    // "v" repeats it to quantity 2. The "i" press must not change that line, and
                    // the quantity input must end at "0".
                    TypeDigits("500");
                    await Task.Delay(45);
                    SendKeyDown(Key.V);
                    Window_PreviewTextInput(this, new TextCompositionEventArgs(
                        Keyboard.PrimaryDevice,
                        new TextComposition(InputManager.Current, SearchOpenButton, "v"))
                    { RoutedEvent = TextCompositionManager.PreviewTextInputEvent });
                    await Task.Delay(45);
                    Press(Key.V, "v");
                    Press(Key.I, "i");
                    var manualLine = _cart.Except(originalCart).Single();
                    Assert("manual price shortcut repeats only its original category",
                        manualLine.OriginalPrice == 500 && manualLine.Quantity == 2 && QuantityInput.Text == "0");
                    // "1500" then "e" must still give a quick sale of one item at 1500, and not be
                    // read as a scanned code.
                    TypeDigits("1500");
                    await Task.Delay(45);
                    Press(Key.E, "e");
                    Assert("four digit quick price remains a quick sale after scanner change",
                        _cart.Except(originalCart).Any(x => x.OriginalPrice == 1500 && x.Quantity == 1));
                }
                finally
                {
                    // Only lines added in the try are removed, so the baseline basket is intact
                    // for the later comparison.
                    foreach (var added in _cart.Except(originalCart).ToArray()) _cart.Remove(added);
                    qaPackagePath = priorQuickPath;
                    ResetBarcodeBurst();
                    ResetNumericInput();
                    repeatOpenLine = null;
                    RefreshTotals();
                }

                var switchProduct = new Product { Ean = "SWITCH-101", Name = "Before",
                    Price = 100M, Amount = 1M, Unit = "db", Category = "QA" };
                var switchEditor = new ProductEditorWindow(switchProduct, false,
                    new[] { "QA" }, new PosUser { Role = "manager" }) { Owner = this };
                int switchSaves = 0;
                bool failSwitch = false;
                // failSwitch lets one save fail on demand. Only successful saves are counted.
                switchEditor.ConfigureCentralQa(["QA"], [], false, async _ =>
                {
                    if (failSwitch) throw new IOException("Synthetic save failure");
                    switchSaves++;
                    await Task.CompletedTask;
                });
                switchEditor.InitializeScanSwitch();
                switchEditor.Show();
                await Task.Delay(40);
                // With no draft, argument 0 must resolve true, so the switch needs no save.
                bool scanSwitchResolved = !switchEditor.HasScanDraft
                    && await switchEditor.ResolveScanDraftAsync(0);
                Assert("unchanged editor can switch without save", scanSwitchResolved);
                switchEditor.NameBox.Text = "Before1";
                Assert("editor detects unsaved changes before scan", switchEditor.HasScanDraft);
                // Restoring the original text must clear the draft, so the change is measured
                // against the baseline and not against whether an edit happened.
                switchEditor.NameBox.Text = "Before";
                Assert("editing back to baseline needs no scan prompt", !switchEditor.HasScanDraft);
                switchEditor.NameBox.Text = "Draft";
                // With a draft, argument 0 resolves false and the typed text stays in place.
                scanSwitchResolved = await switchEditor.ResolveScanDraftAsync(0);
                Assert("cancel scan switch preserves draft", !scanSwitchResolved && switchEditor.NameBox.Text == "Draft");
                using (var scanTarget = new EditorBarcodeInput(switchEditor, _ => Task.CompletedTask,
                           switchEditor.CaptureScanFields))
                {
                    // Characters arrive 5 apart, fast enough to count as a scan. Each step
                    // imitates the scanner text leaking into the name box and the category being
                    // cleared, and Take must undo both.
                    long t = 1000;
                    foreach (var character in "DRS2405211261Z")
                    {
                        scanTarget.Capture(character.ToString(), t, switchEditor.NameBox);
                        t += 5;
                        switchEditor.NameBox.Text += character;
                        switchEditor.CategoryBox.SelectedItem = null;
                    }
                    Assert("editor scan restores text field without losing preceding draft",
                        scanTarget.Take() == "DRS2405211261Z"
                        && switchEditor.NameBox.Text == "Draft"
                        && switchEditor.CategoryBox.SelectedItem?.ToString() == "QA");
                }
                // The scanned text starts with "DRS", but it must not tick the DRS box through
                // name detection.
                Assert("scan text cannot change DRS checkbox through name auto-detection",
                    switchEditor.DrsBox.IsChecked != true);
                failSwitch = true;
                // Argument 2 saves before switching. A failing save must return false and leave
                // the draft and the window in place.
                scanSwitchResolved = await switchEditor.ResolveScanDraftAsync(2);
                Assert("failed save blocks scan navigation and preserves draft",
                    !scanSwitchResolved && switchEditor.HasScanDraft && switchEditor.IsVisible);
                failSwitch = false;
                scanSwitchResolved = await switchEditor.ResolveScanDraftAsync(2);
                Assert("save before scan persists once then permits switch",
                    scanSwitchResolved && switchSaves == 1 && !switchEditor.HasScanDraft && switchEditor.IsVisible);
                switchEditor.NameBox.Text = "Discard me";
                // Argument 1 discards the draft. The switch is allowed, the save count stays at 1,
                // and the source product keeps its name.
                scanSwitchResolved = await switchEditor.ResolveScanDraftAsync(1);
                Assert("discard permits switch without saving draft or changing source",
                    scanSwitchResolved && switchSaves == 1 && switchProduct.Name == "Before");
                Assert("read-only barcode uses theme colors instead of fixed grey",
                    switchEditor.EanBox.IsReadOnly
                    && switchEditor.EanBox.GetValue(Control.BackgroundProperty) is System.Windows.Media.Brush formBackground
                    && formBackground.ToString() != "#FFDCDCDC");
                // The theme is switched to test the EAN colour in both modes, then restored to its
                // starting value.
                bool originalTheme = PosTheme.IsLight;
                PosTheme.SetLight(true);
                Assert("locked EAN is black on light theme",
                    ((System.Windows.Media.SolidColorBrush)switchEditor.EanBox.Foreground).Color
                        == System.Windows.Media.Colors.Black);
                PosTheme.SetLight(false);
                Assert("locked EAN remains readable on dark theme",
                    ((System.Windows.Media.SolidColorBrush)switchEditor.EanBox.Foreground).Color
                        != System.Windows.Media.Colors.Black);
                PosTheme.SetLight(originalTheme);
                switchEditor.DismissUnchanged();
                Assert("editor scan flows preserve existing basket", basketBeforeUnknown == JsonSerializer.Serialize(
                    _cart.Select(x => new { x.Ean, x.Quantity, x.OriginalPrice, x.DiscountPercent })));
                // The change alters only the image and the webshop flag, so no offline authority
                // refresh is needed. The same change with price 260 must require one.
                var savedCard = new Card(Guid.NewGuid(), "Name", 250M, "QA", "TEST-444", false, null, 0, 0, 1, "db", 1, null, null, null, 0, [], false, null, null, null, 0, 0, false);
                var savedChange = new Saved(savedCard.Id, savedCard.Barcode, 2, "Name",
                    250M, 1M, "db", false, false, null, null, null, null, null, 0M, 0M, "new-image", 0M, null,
                    WebshopEnabled: true);
                Assert("image or webshop-only changes skip heavy offline authority download",
                    !RequiresOfflineAuthorityRefresh(savedCard, savedChange));
                Assert("price changes still refresh offline authority",
                    RequiresOfflineAuthorityRefresh(savedCard, savedChange with { SellingPriceBrutto = 260M }));
                var menuUnknown = NewProductFromScannedCode("NEW-MENU-999");
                Assert("menu unknown barcode draft is prefilled with required defaults",
                    menuUnknown.Ean == "NEW-MENU-999" && menuUnknown.Amount == 1
                    && menuUnknown.Unit == "db" && menuUnknown.StockDisplay == 0);
                // The chime bytes are also written out so they can be listened to.
                var alert = PosNotificationSound.CreateChime();
                File.WriteAllBytes(Path.Combine(CandidatePaths.Root, "new-barcode-alert.wav"), alert);
                // From byte 44 onward, the bytes are read as 16-bit samples. The checks require
                // more than 16000 samples, a peak above 24000 but below the Int16 maximum, and an
                // RMS above 10000.
                var alertSamples = Enumerable.Range(0, (alert.Length - 44) / 2)
                    .Select(i => BitConverter.ToInt16(alert, 44 + i * 2)).ToArray();
                Assert("unknown barcode alert is smooth clear and has headroom",
                    alertSamples.Length > 16000
                    && alertSamples.Max(x => Math.Abs((int)x)) > 24000
                    && alertSamples.Max(x => Math.Abs((int)x)) < 32767
                    && Math.Sqrt(alertSamples.Average(x => (double)x * x)) > 10000);
                var webSaved = webEditor.ReadQaEditorValues();
                // Flipping only the webshop flag is not a basket-sensitive change. Raising the
                // price by 1 is.
                Assert("webshop-only edit is allowed even when product is already in basket",
                    !HasBasketSensitiveChanges(webSaved, webSaved with { Webshop = !webSaved.Webshop }));
                Assert("price edit retains existing basket protection",
                    HasBasketSensitiveChanges(webSaved, webSaved with { Price = webSaved.Price + 1 }));

                await VerifyWebshopMenuToggleForQa(webProduct, Assert);

                // Name matching ignores accents and case, including the tilde variant of o, as the
                // checks below require. Barcodes must still match exactly, so "KÖD-123" does not
                // match "KOD-123".
                var accent = new Product { Ean = "HU-ACCENT-123", Name = "Gösser", PackageEan = "PACK-ACCENT-6", Category = "Alkohol" };
                Assert("unaccented gosser finds Gösser", ProductDisplayRules.Matches(accent, "gosser"));
                Assert("accented query is case insensitive", ProductDisplayRules.Matches(accent, "GÖSSER"));
                accent.Name = "Kőbányai";
                Assert("unaccented kobanyai finds Kőbányai", ProductDisplayRules.Matches(accent, "kobanyai"));
                accent.Name = "Kõbányai";
                Assert("unaccented kobanyai also finds tilde variant", ProductDisplayRules.Matches(accent, "kobanyai"));
                Assert("single o finds all Hungarian and tilde o variants",
                       new[] { "o", "ó", "ö", "ő", "õ" }.All(v => ProductDisplayRules.Matches(new Product { Name = v }, "o")));
                Assert("other Hungarian accents match plain input",
                       new[] { ("Árvíztűrő", "arvizturo"), ("Üdítő", "udito"), ("Édesség", "edesseg"), ("Hűtős", "hutos") }
                           .All(v => ProductDisplayRules.Matches(new Product { Name = v.Item1 }, v.Item2)));
                Assert("decomposed Unicode accents match plain input", ProductDisplayRules.Matches(new Product { Name = "Gösser" }, "gosser"));
                Assert("exact unit and package barcode resolution unchanged",
                       ProductDisplayRules.ExactBarcode(accent, "HU-ACCENT-123") && ProductDisplayRules.ExactBarcode(accent, "PACK-ACCENT-6") && !ProductDisplayRules.ExactBarcode(new Product { Ean = "KÖD-123" }, "KOD-123"));
                Assert("partial barcode matching remains unchanged", ProductDisplayRules.Matches(accent, "ACCENT-123"));
                Assert("shared checkout and menu selection uses accent insensitive names",
                       ProductBrowserRules.Select(new[] { accent }, [], new HashSet<string>(), "kobanyai", false).Single() == accent);
                // Search uses the current name: once renamed, the old name no longer matches.
                // Deleted products never match.
                accent.Name = "Other name";
                Assert("renamed products immediately use current search name",
                       !ProductDisplayRules.Matches(accent, "kobanyai"));
                accent.IsDeleted = true;
                Assert("accent search excludes deleted products", !ProductDisplayRules.Matches(accent, "Other"));
                // The lambdas forward each label and result to Assert, so the delegated checks
                // stop the run in the same way.
                await VerifyPackageSearchForQa((label, passed) => Assert(label, passed));
                await VerifyOverviewLayoutForQa((label, passed) => Assert(label, passed));
                await VerifyCustomersForQa((label, passed) => Assert(label, passed));

                // The store tests run in their own subfolder, and their passed names are added to
                // the same list.
                pass.AddRange(QaCheckoutTests.Run(Path.Combine(CandidatePaths.Root, "store-tests")));
                // Checks that the candidate root is under the application directory and contains
                // no AppData segment, compared without regard to case.
                Assert("candidate roots never operational AppData", CandidatePaths.Root.StartsWith(AppContext.BaseDirectory) && !CandidatePaths.Root.Contains("AppData", StringComparison.OrdinalIgnoreCase));
                // Checks not covered by this run are marked NOT_RUN next to the passed list.
                File.WriteAllText(Path.Combine(CandidatePaths.Root, "ui-test-results.json"), JsonSerializer.Serialize(new { status = "PASS", passed = pass.Count, tests = pass, desktopDrs = "NOT_RUN", installer = "NOT_RUN", validation = "NOT_RUN", windowsKeyboardLayout = "NOT_RUN" }));
                await Task.Delay(1000);
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                // Records the full exception and the number passed before it. Exit code 76
                // separates this from the 0 of a successful run.
                Smoke.Event("QA_TEST_FAILURE", ex.ToString());
                File.WriteAllText(Path.Combine(CandidatePaths.Root, "ui-test-results.json"), JsonSerializer.Serialize(new { status = "FAIL", passed = pass.Count, error = ex.ToString() }));
                Application.Current.Shutdown(76);
            }
        }
    }
}
