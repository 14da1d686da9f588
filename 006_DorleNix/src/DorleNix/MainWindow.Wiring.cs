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

    private void StartWebshopIndicator()
    {
        // Started once, on the first ONLINE status; the watch ends when the window closes.
        if (webshopIndicatorStarted || centralQa is null || centralScope is null) return;
        webshopIndicatorStarted = true;
        _ = centralQa.WatchWebshopTestAsync(centralScope, RenderWebshopBadge, webshopBadgeStop.Token);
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
