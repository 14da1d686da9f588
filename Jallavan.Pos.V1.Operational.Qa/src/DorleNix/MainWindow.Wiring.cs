using System.Windows;
using System.Windows.Media;
using Jallavan.M2;

namespace DorleNix;

/// <summary>
/// The window's start-up and shut-down steps that the constructor and the live-sync handlers
/// call by name: clock, input timers, catalogue watch, webshop badge and the update notice.
/// </summary>
public partial class MainWindow
{
    bool webshopIndicatorStarted;

    private void PrepareWindow()
    {
        // The clock shows the time from the first frame instead of after the first tick.
        UpdateClock();
    }

    private void StopInputTimers(object? sender, EventArgs e)
    {
        _searchTimer.Stop();
        _scanCommitTimer.Stop();
    }

    private void ResumeCentralSync(string cursor, CancellationTokenSource lifetime)
    {
        // The watch keeps the catalogue current from the snapshot's resume cursor until the
        // window closes.
        _ = WatchCentralCatalogueAsync(cursor, lifetime.Token);
    }

    private static void StopCentralSync(CancellationTokenSource lifetime) => lifetime.Cancel();

    /// <summary>The sales history of a central start: the history timer runs from the first frame, with one read at once.</summary>
    private void StartCentralHistory(object sender, RoutedEventArgs e)
    {
        centralHistoryTimer.Start();
        _ = RefreshCentralHistoryAsync();
    }

    /// <summary>The device's own state: local stock and a pending local sale, then the pictures a downloaded catalogue lacks.</summary>
    private void StartCentralRefresh(object sender, RoutedEventArgs e)
    {
        RestoreLocalSale_Loaded(sender, e);
        LoadMissingCentralImagesWhenLive(centralQa)(sender, e);
    }

    /// <summary>Stops every central timer (history, offline authority refresh, update notice) and releases the device's sales folder.</summary>
    private void StopCentral(object? sender, EventArgs e)
    {
        centralUpdateNotice.Stop();
        StopCentralTimers(sender, e);
    }

    private void StartWebshopIndicator()
    {
        // Started once, on the first ONLINE status, as the web Central session of this terminal: the
        // watch is restarted like the catalogue watch whenever its process ends, until the window closes.
        if (webshopIndicatorStarted || centralQa is null || centralScope is null) return;
        webshopIndicatorStarted = true;
        var session = WebCentralHandoff.OpenSession(webshopBadgeStop);
        _ = CentralWatchRecovery.RunAsync(token => centralQa.WatchWebshopTestAsync(centralScope, RenderWebshopBadge, token), () => { }, () => false, session);
    }

    /// <summary>Marks the menu button when a newer POS release is published.</summary>
    private void CommandButton(CentralQaUpdate.Release next)
    {
        MenuLogoButton.Foreground = Brushes.Orange;
        MenuLogoButton.ToolTip = UiLanguage.Choose("Új verzió: ", "Có bản mới ") + next.Version;
    }

    /// <summary>The JalnoVex --verify route: the package edits for this catalogue are loaded and the checkout screen is checked.</summary>
    internal void VerifyJalnoVexCatalogue(string catalogueDigest)
    {
        LoadQaPackages(catalogueDigest);
        VerifyCheckoutPresentation();
    }

    private Task VerifyCustomersForQa(Action<string, bool> assert)
    {
        var panel = new CustomersPanel();
        panel.PreviewProof(assert);
        assert("customer panel leaves without asking when nothing changed", panel.CanLeave());
        return Task.CompletedTask;
    }
}
