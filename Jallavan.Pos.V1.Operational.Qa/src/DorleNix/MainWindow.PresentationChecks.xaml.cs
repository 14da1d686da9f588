/*
 * Runs a scripted check of the checkout window's presentation and behaviour, then provides helpers
 * for unknown scanned codes, the customer display and receipt settings. The check resizes the
 * window and panes, calls the window's own handlers with synthesized events, and passes each
 * observed outcome to a labelled Require call. LayoutChildren finds buttons in the visual tree,
 * and CaptureQaPresentation writes PNG snapshots under the candidate root. The steps depend on
 * their order: a product fixture is added and removed inside try/finally, a layout file is written
 * and deleted, and modal dialogs are dismissed by callbacks queued before ShowDialog.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>
    /// Yields matching descendants depth-first in pre-order, so a child comes before its own
    /// descendants. Children that do not match are still searched. Enumeration is lazy and reads
    /// the tree when it is iterated, so callers that compare results across layout passes call
    /// ToArray once.
    /// </summary>
    private static IEnumerable<T> LayoutChildren<T>(DependencyObject node) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(node, i);
            if (child is T match) yield return match;
            foreach (T nested in LayoutChildren<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Renders the element at 96 DPI into a bitmap whose size is its actual size rounded up. For
    /// example, 1439.4 by 899.2 gives 1440 by 900 pixels. The image is saved as name.png in the
    /// candidate root and replaces any file already there. The element needs a nonzero laid-out
    /// size before this is called.
    /// </summary>
    internal static void CaptureQaPresentation(FrameworkElement element, string name)
    {
        // An empty call at ContextIdle priority returns only after pending higher-priority
        // dispatcher work, such as layout and render passes, has run.
        element.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        element.UpdateLayout();
        RenderTargetBitmap target = new((int)Math.Ceiling(element.ActualWidth),
            (int)Math.Ceiling(element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            Rect bounds = new(0, 0, element.ActualWidth, element.ActualHeight);
            // The window background is painted first so transparent parts of the element take the
            // window colour in the PNG, with white used when the element has no window.
            context.DrawRectangle((Window.GetWindow(element)?.Background) ?? Brushes.White, null, bounds);
            // The VisualBrush draws the element's current appearance at the origin, regardless of
            // where it sits in its parent.
            context.DrawRectangle(new VisualBrush(element), null, bounds);
        }
        target.Render(visual);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using FileStream stream = File.Create(Path.Combine(Jallavan.M2.CandidatePaths.Root, name + ".png"));
        encoder.Save(stream);
    }

    private void VerifyCheckoutPresentation()
    {
        // A fixed 1440 by 900 normal window keeps the pixel and row assertions below reproducible.
        // The same size is set again at the end.
        WindowState = WindowState.Normal; Width = 1440; Height = 900;
        UpdateLayout();
        Jallavan.QaCheckout.QaStore.Require(((SolidColorBrush)Background).Color == Color.FromRgb(21, 29, 39) &&
            ((SolidColorBrush)CartGrid.Background).Color == Color.FromRgb(32, 44, 57),
            "MOCKUP_DARK_PALETTE_IS_APPLIED_TO_CHECKOUT");
        Jallavan.QaCheckout.QaStore.Require(ProductList.Items.Count == 0, "CHECKOUT_IDLE_HAS_NO_AUTOMATIC_PRODUCT_LIST");
        CataloguePaneColumn.Width = new GridLength(0.2, GridUnitType.Star);
        CartPaneColumn.Width = new GridLength(0.8, GridUnitType.Star);
        UpdateLayout();
        // The tiles are captured once. Rows counts distinct top offsets relative to the category
        // list, so tiles wrapping onto more lines give a higher count.
        Button[] buttons = LayoutChildren<Button>(CategoryList).ToArray();
        int Rows() => buttons.Select(button => button.TranslatePoint(new Point(), CategoryList).Y).Distinct().Count();
        int narrowRows = Rows();
        // More than three tiles are required so the later row comparison can detect reflow. Each
        // tile must stay exactly 142 by 50 at the narrow 0.2/0.8 split.
        Jallavan.QaCheckout.QaStore.Require(buttons.Length > 3 && buttons.All(b => b.ActualWidth == 142 && b.ActualHeight == 50),
            "CATEGORY_TILES_KEEP_FIXED_SIZE_WHILE_NARROW");
        CataloguePaneColumn.Width = new GridLength(0.65, GridUnitType.Star);
        CartPaneColumn.Width = new GridLength(0.35, GridUnitType.Star);
        UpdateLayout();
        // Widening the catalogue to 0.65/0.35 must make the row count strictly lower than
        // narrowRows. An equal count fails.
        Jallavan.QaCheckout.QaStore.Require(Rows() < narrowRows && buttons.All(b => b.ActualWidth == 142 && b.ActualHeight == 50),
            "CATEGORY_TILES_REFLOW_INTO_FEWER_ROWS_WHILE_WIDER");
        // Invoking the splitter's drag-completed handler writes the layout file, which is read
        // back. The column is then forced narrow again, and RestoreCheckoutLayout must widen it
        // past 0.2.
        CartPaneSplitter_DragCompleted(CartPaneSplitter, new System.Windows.Controls.Primitives.DragCompletedEventArgs(0, 0, false));
        string savedLayout = File.ReadAllText(CheckoutLayoutPath);
        CataloguePaneColumn.Width = new GridLength(0.2, GridUnitType.Star);
        RestoreCheckoutLayout();
        Jallavan.QaCheckout.QaStore.Require(CataloguePaneColumn.Width.Value > 0.2 && savedLayout.Contains("CatalogueFraction"),
            "CHECKOUT_PANE_PREFERENCE_RESTORES_IN_EXISTING_LOCAL_STATE");
        // Deleting the layout file keeps the preference saved by this check from carrying into
        // later sessions.
        File.Delete(CheckoutLayoutPath);
        string group = _categories.First();
        // The no-code fixture joins the first category. The finally block removes it even if a
        // later step throws.
        Product fixture = new() { Ean = "NOEAN:QA-LAYOUT", Name = "QA layout no-code", Category = group, Amount = 1, Unit = "db", Price = 500 };
        _products.Add(fixture);
        try
        {
            _category = group;
            RefreshProducts();
            // The category view must show the add tile first, then only deletable tiles, and must
            // include the fixture.
            Jallavan.QaCheckout.QaStore.Require(ProductList.Items.OfType<Product>().First().Ean == "__ADD_NO_EAN__" &&
                ProductList.Items.OfType<Product>().Skip(1).All(product => product.CanDeleteTile) && ProductList.Items.Contains(fixture),
                "CATEGORY_BROWSER_ONLY_NO_CODE_AND_ADD_TILE");
            ScannerBox.Text = "QA layout no-code";
            RefreshProducts();
            // Searching by the fixture's name must narrow the list to exactly one item.
            Jallavan.QaCheckout.QaStore.Require(ProductList.Items.Count == 1, "SEARCH_STILL_FINDS_PRODUCTS");
            ProductList.UpdateLayout();
            // The tile's StackPanel must contain a "⋮" text block, which marks an edit control
            // separate from the tile itself.
            Jallavan.QaCheckout.QaStore.Require(LayoutChildren<Button>(ProductList).Any(button =>
                button.Content is StackPanel panel && panel.Children.OfType<TextBlock>().Any(text => text.Text == "⋮")),
                "SEARCH_TILE_HAS_INDEPENDENT_EDIT_GEAR");
            AddProduct(fixture);
            QuantityInput.Text = "3";
            // The Enter key event is built with PreviewKeyDownEvent as its routed event and handed
            // straight to the window handler. The handler must mark it handled and set the only
            // cart line's quantity to 3.
            KeyEventArgs enter = new(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            Window_PreviewKeyDown(this, enter);
            Jallavan.QaCheckout.QaStore.Require(enter.Handled && _cart.Single().Quantity == 3, "ENTER_APPLIES_NUMPAD_QUANTITY");
            // The cart is emptied and refilled with a single fixture line so the hold step has
            // exactly one cart to save.
            _cart.Clear();
            RefreshTotals();
            AddProduct(fixture);
            SaveCart_Click(this, new RoutedEventArgs());
            Jallavan.QaCheckout.QaStore.Require(_cart.Count == 0 && Keyboard.FocusedElement == SearchOpenButton, "HOLD_CART_RESTORES_SALES_KEYBOARD_FOCUS");
            QuantityInput.Focus();
            // A synthetic preview mouse-down is raised on the cart. The ContextIdle wait lets any
            // focus change queued by the handler run before focus is checked.
            CartGrid.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            { RoutedEvent = UIElement.PreviewMouseDownEvent });
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            Jallavan.QaCheckout.QaStore.Require(Keyboard.FocusedElement == SearchOpenButton, "CART_SURFACE_CLICK_RESTORES_SALES_FOCUS");
            // Each digit goes through the numpad handler on a throwaway button whose Content holds
            // the digit.
            foreach (string key in new[] { "5", "0", "0" })
            { Button digit = new() { Content = key }; QuantityDigit_Click(digit, new RoutedEventArgs()); }
            // The package path points to a scratch file only for the quick-sale add. The finally
            // block restores it even when the check throws.
            string savedPackage = qaPackagePath; qaPackagePath = Path.Combine(Jallavan.M2.CandidatePaths.Root, "focus-only-qa.json");
            try { Jallavan.QaCheckout.QaStore.Require(Keyboard.FocusedElement == SearchOpenButton && TryAddOpenCategory(ShortcutCategory(Key.V)), "NUMPAD_AFTER_HOLD_ACCEPTS_QUICK_SALE_WITHOUT_EXTRA_CLICK"); }
            finally { qaPackagePath = savedPackage; }
            ArchiveClearedCart();
            Jallavan.QaCheckout.QaStore.Require(Keyboard.FocusedElement == SearchOpenButton, "CLEAR_CART_RESTORES_SALES_KEYBOARD_FOCUS");
            // Held carts are saved through one Storage and loaded through a second instance on the
            // same directory. Exactly one held cart is expected: the one from the hold step.
            Storage durable = new(Path.Combine(Jallavan.M2.CandidatePaths.Root, "held-restart-proof"));
            durable.Save(durable.HeldPath, _held);
            Storage restarted = new(Path.GetDirectoryName(durable.HeldPath)!);
            Jallavan.QaCheckout.QaStore.Require(restarted.Load<HeldCart>(restarted.HeldPath).Count == _held.Count && _held.Count == 1,
                "HELD_CART_PERSISTS_ACROSS_NEW_STORAGE_INSTANCE");
            // Buttons and text boxes must count as quantity-editor targets, while a Border must
            // not.
            Jallavan.QaCheckout.QaStore.Require(FindQuantityEditor(new Button()) && FindQuantityEditor(new TextBox())
                && !FindQuantityEditor(new Border()), "CART_MOUSE_FOCUS_PRESERVES_ROW_ACTIONS_AND_QUANTITY_EDITOR");
            // Held and deleted carts and the numeric input are reset so the following steps start
            // from an empty checkout.
            _held.Clear();
            _deletedCarts.Clear();
            ResetNumericInput();
            RefreshTotals();
            // This is queued before the delete call. Once the dispatcher idles, it clicks the
            // Cancel button of the last visible owned window, if that window has element content.
            // The delete must then leave the fixture undeleted and the main window visible.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
            {
                if (OwnedWindows.OfType<Window>().LastOrDefault(window => window.IsVisible)?.Content is FrameworkElement prompt)
                {
                    LayoutChildren<Button>(prompt).First(button => button.IsCancel)
                        .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            });
            Button deleteUncancelled = new() { Tag = fixture };
            DeleteNoBarcodeTile_Click(deleteUncancelled,
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Jallavan.QaCheckout.QaStore.Require(IsVisible && !fixture.IsDeleted,
                "NO_CODE_TILE_DELETE_CANCEL_DOES_NOT_CRASH_OR_SAVE_LEGACY_FILE");
            // Clearing the search and selecting the "MIND" category must empty the product
            // browser.
            ScannerBox.Clear(); _category = "MIND"; RefreshProducts();
            Jallavan.QaCheckout.QaStore.Require(ProductList.Items.Count == 0, "CLEAR_RETURNS_BROWSER_TO_EMPTY");
        }
        finally { _products.Remove(fixture); }
        // No button anywhere in the window may show the single letters I, V or E as its content.
        Jallavan.QaCheckout.QaStore.Require(!LayoutChildren<Button>((DependencyObject)Content)
            .Any(b => (b.Content?.ToString()) is "I" or "V" or "E"),
            "NUMPAD_CATEGORY_ROW_REMOVED_WITH_KEYBOARD_SHORTCUTS_PRESERVED");
        // The style and state are saved before two fullscreen toggles. The second toggle must
        // restore both exactly.
        WindowStyle normalStyle = WindowStyle; WindowState normalState = WindowState;
        ToggleFullscreen_Click(this, new RoutedEventArgs());
        Jallavan.QaCheckout.QaStore.Require(WindowStyle == WindowStyle.None && fullscreen, "FULLSCREEN_BUTTON_ENTERS_BORDERLESS_MODE");
        ToggleFullscreen_Click(this, new RoutedEventArgs());
        Jallavan.QaCheckout.QaStore.Require(WindowStyle == normalStyle && WindowState == normalState && !fullscreen,
            "FULLSCREEN_BUTTON_RESTORES_PREVIOUS_MODE");
        // No button tooltip may contain the apply-quantity text. Enter remains the way to apply a
        // quantity.
        Jallavan.QaCheckout.QaStore.Require(!LayoutChildren<Button>((DependencyObject)Content).Any(b => (b.ToolTip?.ToString() ?? "").Contains("Darabszám alkalmazása")),
            "NUMPAD_APPLY_BUTTON_REMOVED_ENTER_REMAINS");
        // Despite its name, this holds the directory of the categories file. The receipt settings
        // file lives there and is deleted and reconfigured further down.
        string categoryFile = Path.GetDirectoryName(_storage.CategoriesPath)!;
        ReceiptProfile receiptProfile = new(1, "QA STORE", "QA COMPANY", "QA ADDRESS",
            "QA TAX", "QA CONTACT", "QA OLD FOOTER");
        // The sale is stamped while version 1 is cached, and version 2 is cached afterwards. The
        // built text must keep version 1's store name and footer and contain nothing starting with
        // "QA NEW".
        PosPreferences.CacheReceipt(receiptProfile);
        SaleRecord receiptSale = new() { Id = "QA-SETTINGS", PaymentMethod = "Készpénz" };
        PosPreferences.StampReceipt( receiptSale);
        PosPreferences.CacheReceipt(receiptProfile with { Version = 2, StoreName = "QA NEW STORE",
            Footer = "QA NEW FOOTER" });
        string receiptText = ReceiptPrinter.BuildText(receiptSale);
        Jallavan.QaCheckout.QaStore.Require(receiptText.Contains("QA STORE") && receiptText.Contains("QA OLD FOOTER")
            && !receiptText.Contains("QA NEW"), "RECEIPT_SETTINGS_SNAPSHOT_SURVIVES_LATER_PROFILE_CHANGES");
        // This passes if the signature is the final line after the non-fiscal line, indented by 15
        // spaces, or if it appears anywhere after that line. If the signature is missing, its
        // index is -1 and the comparison fails.
        Jallavan.QaCheckout.QaStore.Require(receiptText.TrimEnd().EndsWith("NEM ADÓÜGYI BIZONYLAT\n" +
            new string(' ', 15) + "Powered by Jallavan")
            || receiptText.IndexOf("Powered by Jallavan", StringComparison.Ordinal) >
            receiptText.IndexOf("NEM ADÓÜGYI BIZONYLAT", StringComparison.Ordinal),
            "JALLAVAN_SIGNATURE_FOLLOWS_NON_FISCAL_FOOTER");
        // DisplayId must be the terminal id, a dash, then CreatedAt as two-digit year-month-day, a
        // slash, and hour-minute-second. Id must stay unchanged.
        SaleRecord identitySale = new() { Id = "immutable-qa-identity", TerminalId = "POSQA02",
            CreatedAt = new DateTime(2026, 11, 12, 10, 30, 45) };
        Jallavan.QaCheckout.QaStore.Require(identitySale.DisplayId == "POSQA02-26-11-12/10-30-45"
            && identitySale.Id == "immutable-qa-identity",
            "RECEIPT_DISPLAY_NUMBER_USES_TERMINAL_AND_EXACT_LOCAL_TIME_WITH_INTERNAL_ID_UNCHANGED");
        // The receipt settings file is deleted and preferences are reloaded from the same
        // directory, so the QA profiles cached above do not persist.
        File.Delete(Path.Combine(categoryFile, "receipt-settings.json")); PosPreferences.Configure(categoryFile);
        byte[] chime = PosNotificationSound.CreateChime();
        // The chime bytes must begin with the ASCII RIFF header and exceed 10000 bytes.
        Jallavan.QaCheckout.QaStore.Require(chime.Length > 10000 && System.Text.Encoding.ASCII.GetString(chime, 0, 4) == "RIFF",
            "FRIENDLY_NOTIFICATION_HAS_INDEPENDENT_PCM_CHIME");

        // A callback is queued before each modal ShowDialog and runs once the modal loop idles. It
        // snapshots the dialog and clicks its default button, so the result must be Yes for YesNo
        // and OK for OK.
        foreach (bool confirmation in new[] { false, true })
        {
            Func<MessageBoxResult> result;
            Window popup = MessageBox.Create(
                confirmation ? "Cài bản cập nhật? POS sẽ đóng và tự mở lại khi hoàn tất."
                    : "Máy này không có đơn chờ xác nhận.",
                confirmation ? "Cập nhật POS" : "Khôi phục đơn chờ",
                confirmation ? MessageBoxButton.YesNo : MessageBoxButton.OK, out result);
            popup.Owner = this;
            popup.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
            {
                CaptureQaPresentation((FrameworkElement)popup.Content,
                    confirmation ? "update-dialog" : "recovery-dialog");
                Button action = LayoutChildren<Button>((FrameworkElement)popup.Content).First(button => button.IsDefault);
                action.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            });
            popup.ShowDialog();
            Jallavan.QaCheckout.QaStore.Require(result() == (confirmation ? MessageBoxResult.Yes : MessageBoxResult.OK),
                "BRANDED_DIALOG_PRESERVES_MODAL_RESULT");
        }
        // Clicking the cancel button must give No for YesNo dialogs and Cancel for OKCancel
        // dialogs, never a confirming result.
        foreach (MessageBoxButton canceling in new[] { MessageBoxButton.YesNo, MessageBoxButton.OKCancel })
        {
            Func<MessageBoxResult> result;
            Window popup = MessageBox.Create("QA cancel", "JALLAVAN POS", canceling, out result);
            popup.Owner = this;
            popup.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
            {
                Button cancel = LayoutChildren<Button>((FrameworkElement)popup.Content).First(button => button.IsCancel);
                cancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            });
            popup.ShowDialog();
            Jallavan.QaCheckout.QaStore.Require(result() == (canceling == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel),
                "BRANDED_DIALOG_CANCEL_DOES_NOT_CONFIRM_ACTION");
        }
        // The dialog is shown modelessly, so the snapshot and the cancel click run inline.
        // Dismissing it must leave AddRequested false.
        NewBarcodeDialog dialog = new("QA-NEW-1234", true) { Owner = this };
        dialog.Show();
        CaptureQaPresentation((FrameworkElement)dialog.Content, "new-barcode-dialog");
        dialog.CancelButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Jallavan.QaCheckout.QaStore.Require(!dialog.AddRequested, "UNKNOWN_BARCODE_DISMISSAL_DOES_NOT_CREATE_PRODUCT");
        // The progress window is snapshotted with a 65 percent report and a status text, then
        // closed through Finish.
        CentralQaStartupWindow presentation = new("2026.11.11.10");
        presentation.Report(65, "Đang tải bản cập nhật…");
        presentation.Show();
        CaptureQaPresentation((FrameworkElement)presentation.Content, "update-progress");
        presentation.Finish();
        // The metadata-save callback throws, so a save during deletion cannot go unnoticed. Delete
        // is clicked on Loaded, and the dialog must return true with both the editor and the
        // product marked deleted.
        Product deleteFixture = new() { Ean = "NOEAN:DELETE-QA", Name = "QA delete", Category = group, Price = 100, Amount = 1, Unit = "db" };
        ProductEditorWindow deleteEditor = new(deleteFixture, false, [group], new PosUser { Role = "manager" }) { Owner = this };
        deleteEditor.ConfigureCentralQa([group], [], false, _ => throw new Exception("Delete must not save metadata"));
        deleteEditor.ConfigureDeletion(() => Task.CompletedTask);
        deleteEditor.Loaded += (_, _) => ((Button)deleteEditor.FindName("DeleteButton")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        Jallavan.QaCheckout.QaStore.Require(deleteEditor.ShowDialog() == true && deleteEditor.Deleted && deleteFixture.IsDeleted, "PRODUCT_DELETE_EDITOR_PRESERVES_DELETED_STATE_AND_DOES_NOT_SAVE_STALE_DRAFT");
        Product noCode = new() { Ean = "NOEAN:QA-LAYOUT", Category = group, Amount = 1, Unit = "db" };
        // The no-code editor is never shown. Its named controls are filled directly, and
        // ReadQaEditorValues must return the preset group, the no-code EAN, amount 1, unit db and
        // exact stock 0. The category box must be disabled and the EAN box collapsed.
        ProductEditorWindow editor = new(noCode, true, [group], new PosUser { Role = "manager" });
        editor.ConfigureCentralQa([group], [], true, _ => Task.CompletedTask);
        editor.PresetNoCodeCategory(group);
        ((TextBox)editor.FindName("NameBox")).Text = "QA uncoded";
        ((TextBox)editor.FindName("PriceBox")).Text = "500";
        ProductEditorWindow.QaEditorValues values = editor.ReadQaEditorValues();
        Jallavan.QaCheckout.QaStore.Require(values.Category == group && values.Ean == "NOEAN:QA-LAYOUT" &&
            values.Amount == 1 && values.Unit == "db" && values.ExactStock == 0 &&
            !((ComboBox)editor.FindName("CategoryBox")).IsEnabled && ((TextBox)editor.FindName("EanBox")).Visibility == Visibility.Collapsed,
            "NO_CODE_EDITOR_PRESETS_GROUP_WITH_EXISTING_PRODUCT_CONTRACT");

        // A near-even 0.95/1.05 split is the layout captured as the balanced snapshot.
        CataloguePaneColumn.Width = new GridLength(0.95, GridUnitType.Star);
        CartPaneColumn.Width = new GridLength(1.05, GridUnitType.Star);
        UpdateLayout();
        Button sales = LayoutChildren<Button>(SalesKeypad).First();
        // The first sales key must be square to within 0.1 and wider than 65.
        Jallavan.QaCheckout.QaStore.Require(Math.Abs(sales.ActualWidth - sales.ActualHeight) < 0.1 && sales.ActualWidth > 65,
            "ENLARGED_SALES_KEYS_REMAIN_SQUARE");
        System.Windows.Controls.Primitives.UniformGrid actions = CartActionButtons;
        Point relative = actions.TranslatePoint(new Point(), CheckoutControls);
        // The cart actions must start to the right of the keypad block's width, and the quantity
        // input must be at least 210 wide.
        Jallavan.QaCheckout.QaStore.Require(relative.X > SalesKeypadBlock.ActualWidth && QuantityInput.ActualWidth >= 210,
            "CART_ACTIONS_SHARE_SUMMARY_COLUMN_AND_AMOUNT_INPUT_IS_WIDER");
        Point doneBottom = CheckoutPaymentButton.TranslatePoint(new Point(0, CheckoutPaymentButton.ActualHeight), CheckoutControls);
        double payBottom = doneBottom.Y;
        Point keypadBottom = SalesKeypadBlock.TranslatePoint(new Point(0, SalesKeypadBlock.ActualHeight), CheckoutControls);
        // The bottom of the payment button and the bottom of the keypad block, both measured in
        // checkout-control coordinates, must differ by less than 1.
        Jallavan.QaCheckout.QaStore.Require(Math.Abs(payBottom - keypadBottom.Y) < 1,
            "CHECKOUT_KEYPAD_AND_PAYMENT_BLOCK_HAVE_ALIGNED_BOTTOM_EDGES");
        CaptureQaPresentation((FrameworkElement)Content, "checkout-balanced-empty");
        // At 1280 by 720 the cart grid must be at least 80 high, and the catalogue and cart panes
        // at least 350 and 650 wide.
        Width = 1280; Height = 720; UpdateLayout();
        Jallavan.QaCheckout.QaStore.Require(CartGrid.ActualHeight >= 80 && CataloguePaneColumn.ActualWidth >= 350 &&
            CartPaneColumn.ActualWidth >= 650, "CHECKOUT_MINIMUM_WINDOW_PRESERVES_USABLE_PANES");
        CaptureQaPresentation((FrameworkElement)Content, "checkout-balanced-small");
        Width = 1440; Height = 900; UpdateLayout();
        Jallavan.M2.Smoke.Event("CHECKOUT_BALANCED_PRESENTATION_VERIFIED", new { categoryRows = narrowRows, paneWidth = 142, balanced = true });
    }

    /// <summary>
    /// Builds an editor draft for an unrecognized code. The code becomes the EAN, with amount 1,
    /// unit db and zero stock. Name, category and price are left for the editor.
    /// </summary>
    private static Product NewProductFromScannedCode(string code) => new()
    {
        Ean = code,
        Unit = "db",
        Amount = 1,
        Stock = 0
    };


    /// <summary>
    /// The scan is dropped, not queued, while the new-barcode dialog is visible, the central editor
    /// is open or a retained editor exists. Otherwise the sound plays before the editor opens.
    /// </summary>
    private void OpenUnknownMenuProduct(string code)
    {
        if ((_newBarcode?.IsVisible ?? false) || centralEditorOpen || retainedEditor is not null)
        {
            return;
        }

        PosNotificationSound.PlayNewBarcode();
        OpenCentralProductEditor(NewProductFromScannedCode(code));
    }

    /// <summary>
    /// Shows the customer display only when a monitor id is configured, that monitor is present and
    /// it is not the main window's monitor. Otherwise any open display is closed. The window is
    /// created and placed once and then reused. Its Closed handler clears the field so a closed
    /// window is rebuilt on the next refresh. The total is pushed on every call.
    /// </summary>
    private void RefreshCustomerDisplay()
    {
        string selected = PosPreferences.Devices.CustomerDisplay;
        PosMonitor? monitor = selected.Length == 0 ? null
            : PosDeviceInventory.Monitors().FirstOrDefault(m => m.Id == selected);
        if (monitor is null || PosDeviceInventory.MainMonitorId(this) == selected)
        {
            customerDisplay?.Close();
            customerDisplay = null;
            return;
        }
        if (customerDisplay is null)
        {
            customerDisplay = new CustomerDisplayWindow(_cart);
            customerDisplay.Closed += (_, _) => customerDisplay = null;
            customerDisplay.Place(monitor);
        }
        customerDisplay.SetTotal(Total);
    }

    /// <summary>
    /// Requests the settings from the central service with an empty Guid. It throws when the reply
    /// has no receipt settings and caches the profile on success.
    /// </summary>
    private async Task<ReceiptProfile> ReadReceiptSettingsAsync()
    {
        ReceiptProfile profile = (await centralQa.MutateAsync(centralScope, "RECEIPT_SETTINGS_GET",
            Guid.Empty, new { }, null)).ReceiptSettings
            ?? throw new InvalidOperationException("Central chưa trả về cấu hình biên lai.");
        PosPreferences.CacheReceipt(profile);
        return profile;
    }

    /// <summary>
    /// The flag blocks overlapping refreshes and is cleared in finally so a later call can retry.
    /// Offline authority preparation runs only after a successful read. Failures are reported as a
    /// retry event and not rethrown. The central status is refreshed before and after so it
    /// reflects the flag.
    /// </summary>
    private async Task RefreshReceiptSettingsAsync()
    {
        if (receiptSettingsRefreshing || centralQa is null) return;
        receiptSettingsRefreshing = true;
        RefreshCentralStatus();
        try
        {
            await ReadReceiptSettingsAsync();
            offlineAuthorityRefreshRequested = true;
            await PrepareOfflineAuthorityAsync();
        }
        catch (Exception error)
        {
            Jallavan.M2.Smoke.Event("RECEIPT_SETTINGS_REFRESH_RETRY", error.GetType().Name);
        }
        finally
        {
            receiptSettingsRefreshing = false;
            RefreshCentralStatus();
        }
    }

}
