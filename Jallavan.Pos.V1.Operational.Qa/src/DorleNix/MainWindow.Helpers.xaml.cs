/*
 * Helper members of the main window: wrappers that turn validation exceptions into booleans,
 * simulated key presses routed straight into the window's key handler, walkers over the logical
 * and visual trees, and the webshop badge renderer. The badge renderer marshals each reply onto
 * the UI thread before it stores the reply in latestWebshopReply, raises WebshopChanged and
 * updates the badge controls. Closing the window cancels webshopBadgeStop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Printing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DiagnosticsProcess = System.Diagnostics.Process;
using Jallavan.Application;

namespace DorleNix;

public partial class MainWindow : Window
{
    private sealed record CategoryChange(string Name, Guid? ParentId, int SortOrder, bool WebshopEnabled, long ExpectedVersion, Guid OperationId);
    private sealed record OfflineAuthorityPreparation(bool Ready, string Status);

    /// <summary>
    /// Returns true only when ResolvePrinter throws InvalidOperationException. Any other exception
    /// type propagates to the caller. Null is passed as the third argument.
    /// </summary>
    static bool PrinterSelectionIsInvalid(string printer, InvoicePdfWindow.PrinterChoice[] choices)
    {
        try
        {
            InvoicePdfWindow.ResolvePrinter(printer, choices, null);
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Same pattern: rejection is signalled solely by InvalidOperationException from
    /// ValidateRollMedia; any other exception propagates.
    /// </summary>
    static bool RollMediaIsRejected(double width, double height)
    {
        try
        {
            InvoicePdfWindow.ValidateRollMedia(width, height);
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Replaces resumeEditor with a fresh source whose continuations run asynchronously, so
    /// completing it does not run awaiting code inline on the completer's stack.
    /// </summary>
    void Editor()
    {
        resumeEditor = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_menuOpen && Content is MenuWindow menu) menu.ReturnToSales();
        Activate();
        // Queued at Input priority, so pending higher-priority dispatcher work, such as render and
        // loaded passes, runs before focus is restored.
        Dispatcher.BeginInvoke(RestoreSalesFocus, DispatcherPriority.Input);
    }

    /// <summary>
    /// Climbs logical parents until it reaches a TabItem and returns the element itself if it
    /// already is one. Reaching the root without a TabItem throws TAB_PARENT_MISSING.
    /// </summary>
    static TabItem SelectedTab(DependencyObject element)
    {
        while (element is not TabItem)
            element = LogicalTreeHelper.GetParent(element) ?? throw new Exception("TAB_PARENT_MISSING");
        return (TabItem)element;
    }

    private Task<PosTaxpayerLookup> CustomerTax(string tax)
        => centralQa.CustomerTaxAsync(centralScope, tax);

    bool AutoPrintCanRetry(Guid x) => !failedInvoiceAutoPrints.Contains(x);

    /// <summary>
    /// Forces a full measure, arrange and render at a fixed 320x240 size. The bitmap is discarded;
    /// only the rendering pass matters.
    /// </summary>
    static void EnsureDesignPreviewMeasured(ChartSurface chart)
    {
        chart.Width = 320;
        chart.Height = 240;
        chart.Measure(new Size(320, 240));
        chart.Arrange(new Rect(0, 0, 320, 240));
        chart.UpdateLayout();
        new RenderTargetBitmap(320, 240, 96, 96, PixelFormats.Pbgra32).Render(chart);
    }

    /// <summary>
    /// Calls the handler directly instead of raising the event, so no routing occurs. The result is
    /// whatever Handled the handler set.
    /// </summary>
    bool SendKeyDown(Key key)
    {
        var args = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), Environment.TickCount, key)
        { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        Window_PreviewKeyDown(this, args);
        return args.Handled;
    }

    private void TypeDigits(string text)
    {
        // Maps each character by its offset from '0'. For example, '7' becomes Key.D0 + 7, which
        // is Key.D7.
        foreach (var character in text) SendKeyDown(Key.D0 + (character - '0'));
    }


    /// <summary>
    /// Recursively walks the visual tree. It disables any button whose content text contains MENÜ
    /// or MENU, ignoring case, and keeps its tooltip visible while disabled.
    /// </summary>
    static void HideUnownedCatalogueAdministration(DependencyObject node)
    {
        if (node is Button button)
        {
            var label = button.Content?.ToString() ?? "";
            if (label.Contains("MENÜ", StringComparison.OrdinalIgnoreCase) || label.Contains("MENU", StringComparison.OrdinalIgnoreCase))
            {
                button.IsEnabled = false;
                button.ToolTip = "Catalogue administration remains unavailable in the isolated checkout QA slice";
                ToolTipService.SetShowOnDisabled(button, true);
            }
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            HideUnownedCatalogueAdministration(VisualTreeHelper.GetChild(node, i));
    }

    private void Window_Closing(object? sender, EventArgs e) => webshopBadgeStop.Cancel();

    private void RenderWebshopBadge(Jallavan.M2.CentralQaCatalogue.WebTestReply reply)
    {
        // Invoke blocks the calling thread until the UI update finishes.
        Dispatcher.Invoke(() =>
        {
            latestWebshopReply = reply;
            WebshopChanged?.Invoke(reply);
            // On an error or missing data, only the tooltip changes; the badge keeps its previous
            // state.
            if (reply.Error is not null || reply.Data is null)
            {
                WebshopButton.ToolTip = "Đơn webshop thử · chưa kết nối. Bán tại quầy vẫn hoạt động.";
                return;
            }
            var page = JsonSerializer.Deserialize<TestWebPage>(reply.Data.Value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Pages that are not in TEST mode or that report live stock or revenue changes are
            // ignored entirely.
            if (page is null || page.Mode != "TEST" || page.LiveStockChanged || page.LiveRevenueChanged) return;
            var unread = NewWebshopOrderCount(page);
            WebshopBadge.Visibility = unread == 0 ? Visibility.Collapsed : Visibility.Visible;
            // With 150 unread orders the text shows "99+". At 0 the badge collapses and the button
            // turns grey.
            WebshopBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
            WebshopButton.Foreground = PosDesign.Brush(unread == 0 ? "#ADBBCD" : "#F04761");
            WebshopButton.ToolTip = UiLanguage.Choose($"Webrendelések · TESZT · {unread} új rendelés", $"Đơn webshop · THỬ NGHIỆM · {unread} đơn mới");
        });
    }

    /// <summary>
    /// Despite its name, this yields the node first and then every descendant, depth-first, in
    /// child order.
    /// </summary>
    static IEnumerable<DependencyObject> Ancestors(DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Ancestors(VisualTreeHelper.GetChild(node, i))) yield return child;
    }
}
