/*
 * Keeps customer data in step with a central service on a timer, lets a product editor dialog be
 * parked while sales continue, and runs QA self-checks of these flows. A sync runs only while
 * online with a client and scope, and a running flag makes overlapping timer ticks skip. Failures
 * are logged as smoke events and retried on the next tick. ShowRetainedEditorAsync reshows a modal
 * editor each time it suspends, and RestoreRetainedEditor completes the task it waits on. The
 * Verify methods drive these flows, the menu and startup loading through QaStore.Require
 * assertions and screenshots.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Jallavan.Application;
using Jallavan.M2;
using Jallavan.QaCheckout;

namespace DorleNix;

public partial class MainWindow
{
    private void StartCustomerSync()
    {
        // Makes repeat calls harmless; without it each call would add another Tick handler and
        // multiply syncs.
        if (customerSyncStarted)
            return;
        customerSyncStarted = true;
        customerSyncTimer.Tick += async (_, _) => await SyncCustomers();
        customerSyncTimer.Start();
        // Stops the timer when the window closes so ticks stop firing.
        Closed += (_, _) => customerSyncTimer.Stop();
        // Starts one sync immediately instead of waiting a full timer interval.
        _ = SyncCustomers();
    }

    private async Task SyncCustomers()
    {
        // A tick can fire while an earlier sync is still awaiting, so the flag skips it rather
        // than running two at once.
        if (customerSyncRunning || centralConnectionStatus != "ONLINE" || centralQa is null || centralScope is null)
            return;
        customerSyncRunning = true;
        try
        {
        try
        {
        var result = await centralQa.CustomersAsync(centralScope, "SYNC", null);
        // Counts the items still marked pending, for example 3 of 10, which the status refresh can
        // then show.
        customerPending = result.Items.Count(x => x.Pending);
        RefreshCentralStatus();
        // Remote items reach the customers panel only while the menu is shown with that panel
        // loaded.
        if (Content is MenuWindow menu && menu.CustomersHost.Content is CustomersPanel customers)
            customers.ApplyRemote(result.Items);
        }
        catch (Exception ex)
        {
            // The failure is recorded by exception type only; the next tick retries.
            Smoke.Event("CUSTOMER_SYNC_RETRY", ex.GetType().Name);
        }
        // Kept in its own try so invoice sync still runs when customer sync failed.
        try
        {
            await SyncPaymentInvoices();
        }
        catch (Exception ex)
        {
            Smoke.Event("INVOICE_TEST_SYNC_RETRY", ex.GetType().Name);
        }
        }
        finally
        {
            // Cleared in finally so one failure cannot lock out every later tick.
            customerSyncRunning = false;
        }
    }

    internal async Task<bool?> ShowRetainedEditorAsync(ProductEditorWindow editor)
    {
        // Only one editor is retained; a second request brings the existing one forward and
        // returns false without showing the new one.
        if (retainedEditor is not null)
        {
            retainedEditor.Activate();
            return false;
        }
        retainedEditor = editor;
        editor.SuspendToSales += Editor;
        try
        {
            // Each pass shows the dialog; a suspended close waits for resume and then reshows the
            // same editor with its draft.
            while (true)
            {
                editor.ResumeDraft();
                var result = editor.ShowDialog();
                // The dialog result is returned only on a real close such as save or cancel.
                if (!editor.Suspended)
                    return result;
                // Completed by RestoreRetainedEditor through TrySetResult.
                await resumeEditor.Task;
            }
        }
        finally
        {
            // Unsubscribes and clears the shared fields so a later editor can be retained.
            editor.SuspendToSales -= Editor;
            retainedEditor = null;
            resumeEditor = null;
        }
    }

    private void RestoreRetainedEditor()
    {
        // Acts only when an editor is suspended; completion is queued on the dispatcher at Loaded
        // priority instead of running inline in the caller.
        if (retainedEditor?.Suspended ?? false)
            Dispatcher.BeginInvoke(new Func<bool?>(() => resumeEditor?.TrySetResult()), DispatcherPriority.Loaded);
    }

    internal async Task VerifyRetainedEditorAsync()
    {
        // Runs the scenario twice, first ending with cancel, then with save.
        foreach (var save in new[] { false, true })
        {
            var product = new Product { Ean = "DRAFT-QA-123", Name = "Original", Price = 500m, Amount = 1m, Unit = "db", Category = "QA" };
            var editor = new ProductEditorWindow(product, false, ["QA"], new PosUser { Role = "manager" }) { Owner = this };
            editor.NameBox.Text = "Draft still here";
            // Queued at ContextIdle so the suspend happens after ShowDialog has started running.
            Dispatcher.BeginInvoke(new Action(editor.SuspendDraft), DispatcherPriority.ContextIdle);
            // Not awaited here; the task stays pending while the editor is suspended.
            var shown = ShowRetainedEditorAsync(editor);
            QaStore.Require(!shown.IsCompleted && editor.Suspended && !editor.IsVisible && product.Name == "Original", "ESC_SUSPENDS_EDITOR_WITHOUT_SAVING_OR_CLOSING");
            // Adds the first product that is not deleted, has no DRS and is not adult, to show
            // that sales still work.
            AddProduct(_products.First(p => !p.IsDeleted && !p.HasDrs && !ProductDisplayRules.IsAdult(p)), 1, null);
            RestoreSalesFocus();
            QaStore.Require(_cart.Count > 0 && Keyboard.FocusedElement == SearchOpenButton, "SUSPENDED_EDITOR_DOES_NOT_BLOCK_SALES_OR_SCANNER_FOCUS");
            _cart.Clear();
            RefreshTotals();
            // Opening the menu should reopen the suspended editor, which the queued check below
            // asserts.
            OpenMenu(null, null);
            // Queued so it runs once the reopened dialog is up; the cancel button is found by its
            // caption in either language.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                QaStore.Require(editor.IsVisible && editor.NameBox.Text == "Draft still here", "MENU_REOPENS_SAME_EDITOR_AND_UNSAVED_VALUES");
                CaptureQaPresentation((FrameworkElement)editor.Content, "retained-editor");
                var button = save
                    ? editor.SaveButton
                    : LayoutChildren<Button>((DependencyObject)editor.Content).First(b => b.Content?.ToString() is "MÉGSE" or "HỦY");
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }), DispatcherPriority.ContextIdle);
            // Completes only when the dialog truly closes.
            await shown;
            QaStore.Require(product.Name == (save ? "Draft still here" : "Original"), save ? "RESUMED_EDITOR_SAVES_ONLY_ON_SAVE" : "CANCEL_DISCARDS_RESUMED_DRAFT");
            if (Content is MenuWindow menu)
                menu.ReturnToSales();
        }
        await VerifyMenuPresentationAsync();
    }

    private async Task VerifyMenuPresentationAsync()
    {
        // Builds 12 sample receipts; for i = 5 that gives terminal POSQA03, hour 8 + 2 = 10, card
        // payment, total 1000 and product PREVIEW-2.
        var rows = Enumerable.Range(0, 12).Select(i => new SaleRecord
        {
            Id = "QA-PREVIEW-" + i,
            TerminalId = "POSQA0" + (i % 3 + 1),
            CreatedAt = DateTime.Today.AddHours(8 + i / 2),
            PaymentMethod = i % 2 == 0 ? "Készpénz" : "Bankkártya",
            EmployeeName = "QA",
            Total = 500 + i * 100,
            Lines = [new CartLine { Ean = "PREVIEW-" + (i % 3), Name = "QA termék", OriginalPrice = 500 + i * 100, Quantity = 1 }]
        }).ToList();
        var panel = new SharedReceiptsPanel(Array.Empty<Product>(), () => rows, null);
        // Kept so the sales view can be restored at the end.
        var salesContent = Content;
        var previewProducts = Enumerable.Range(0, 3).Select(i => new Product
        {
            Ean = "PREVIEW-" + i,
            Category = new[] { "Üdítő", "Élelmiszer", "Vitamin" }[i]
        }).ToList();
        var menu = new MenuWindow(rows, previewProducts, null, null, new Storage(Path.Combine(CandidatePaths.Root, "menu-preview")), null);
        menu.SharedReceiptsHost.Content = panel;
        Content = menu;
        menu.OverviewTab.IsSelected = true;
        // The delays give layout and focus time to settle before checks and screenshots.
        await Task.Delay(350);
        QaStore.Require(!menu.FromDate.IsKeyboardFocusWithin && !menu.ToDate.IsKeyboardFocusWithin, "OVERVIEW_DOES_NOT_AUTOFOCUS_DATE_INPUTS");
        UpdateLayout();
        CaptureQaPresentation(menu, "overview-compact" + (PosTheme.IsLight ? "-light" : ""));
        // The calendar popup is captured only in the light theme.
        if (PosTheme.IsLight)
        {
            menu.FromDate.IsDropDownOpen = true;
            await Task.Delay(100);
            menu.FromDate.ApplyTemplate();
            if (menu.FromDate.Template.FindName("PART_Popup", menu.FromDate) is Popup { Child: FrameworkElement calendar })
                CaptureQaPresentation(calendar, "calendar-light");
            menu.FromDate.IsDropDownOpen = false;
        }
        ((TabControl)menu.OverviewTab.Parent).SelectedIndex = 1;
        await Task.Delay(80);
        panel.VerifyPosFiltering(rows);
        UpdateLayout();
        CaptureQaPresentation(menu, "history-pos-filter" + (PosTheme.IsLight ? "-light" : ""));
        menu.ProductsTab.IsSelected = true;
        await Task.Delay(80);
        menu.ProductSearch.Text = "PREVIEW";
        menu.ProductSearch.Focus();
        // Mouse-up raised on the menu itself acts as a click outside the search box.
        menu.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
        await Task.Delay(80);
        QaStore.Require(menu.ProductSearch.Text == "" && Keyboard.FocusedElement == menu.ProductSearch, "MENU_OUTSIDE_CLICK_CLEARS_QUERY_AND_RESTORES_SCAN_FOCUS");
        menu.ProductSearch.Text = "PREVIEW";
        // Raised on the search box itself, so the query must survive.
        menu.ProductSearch.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
        await Task.Delay(60);
        QaStore.Require(menu.ProductSearch.Text == "PREVIEW", "CLICK_INSIDE_MENU_SEARCH_PRESERVES_QUERY");
        menu.OverviewTab.IsSelected = true;
        await Task.Delay(60);
        QaStore.Require(!menu.FromDate.IsKeyboardFocusWithin, "RETURN_TO_OVERVIEW_HAS_NO_DATE_AUTOFOCUS");
        menu.UpdateLayout();
        // Single fails unless the charts area holds exactly one DataGrid.
        var grid = LayoutChildren<DataGrid>(menu.Charts).Single();
        QaStore.Require(grid.GridLinesVisibility == DataGridGridLinesVisibility.None && grid.BorderThickness == new Thickness(0) && LayoutChildren<DataGridRow>(grid).All(row => row.BorderThickness == new Thickness(0)), "EMPLOYEE_REVENUE_TABLE_HAS_NO_OUTER_CELL_OR_ROW_BORDERS");
        // Revenue is summed before filtering so the assertion can compare it afterwards.
        var revenue = rows.Sum(s => s.Total);
        panel.VerifyPosFiltering(rows);
        QaStore.Require(rows.Count == 12 && rows.Sum(s => s.Total) == revenue, "HISTORY_FILTER_DOES_NOT_CHANGE_RECEIPTS_OR_REVENUE");
        // Restores the sales view saved at the start.
        Content = salesContent;
    }

    internal static async Task VerifyLocalFirstStartupAsync()
    {
        var scope = new CentralQaCatalogue.Scope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "QA-LOCAL-FIRST");
        var local = new CentralQaCatalogue.Snapshot(1, scope, Array.Empty<CentralQaCatalogue.Card>(), "cached-cursor", Array.Empty<CentralQaCatalogue.Category>(), Array.Empty<CentralQaCatalogue.Tax>());
        var networkCalled = false;
        var cached = false;
        // Case one: the local loader succeeds and the network delegate throws if called, so the
        // same snapshot must come back, marked as cached.
        QaStore.Require(ReferenceEquals(await CentralQaCatalogue.PreferLocalStartupAsync(
                () => Task.FromResult(local),
                () =>
                {
                    networkCalled = true;
                    throw new IOException("Network must not be consulted before cached checkout opens");
                },
                value => cached = value), local) & cached && !networkCalled,
            "STARTUP_VALID_LOCAL_DATA_OPENS_WITHOUT_CONTACTING_NETWORK");
        // A copy that differs only in its resume cursor, so the returned reference shows which
        // source won.
        var fresh = local with { ResumeCursor = "first-download-cursor" };
        // Case two: the local load fails with IOException, so the network snapshot must be
        // returned and not marked as cached.
        QaStore.Require((ReferenceEquals(await CentralQaCatalogue.PreferLocalStartupAsync(
                () => Task.FromException<CentralQaCatalogue.Snapshot>(new IOException("No first-run local data")),
                () =>
                {
                    networkCalled = true;
                    return Task.FromResult(fresh);
                },
                value => cached = value), fresh) && !cached) & networkCalled,
            "STARTUP_FIRST_INSTALL_STILL_REQUIRES_INITIAL_DOWNLOAD");
        networkCalled = false;
        var rejected = false;
        try
        {
            // Case three: an InvalidDataException from the local load must propagate without any
            // network call.
            await CentralQaCatalogue.PreferLocalStartupAsync(
                () => Task.FromException<CentralQaCatalogue.Snapshot>(new InvalidDataException("Device scope mismatch")),
                () =>
                {
                    networkCalled = true;
                    return Task.FromResult(fresh);
                },
                _ => { });
        }
        catch (InvalidDataException)
        {
            rejected = true;
        }
        QaStore.Require(rejected && !networkCalled, "STARTUP_SCOPE_MISMATCH_IS_NOT_SILENTLY_REPLACED");
    }
}
