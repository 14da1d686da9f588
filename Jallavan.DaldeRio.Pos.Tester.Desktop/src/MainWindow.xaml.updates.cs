/*
 * Manages software updates from the menu's Update page. ConfigureManagedUpdates stores the central
 * session, store and identity, sets up operator recovery, and starts a timer that repeats
 * CheckManagedUpdateAsync. Each check flushes any pending status report, captures runtime
 * telemetry, reports a CHECKED stage and fetches the latest offer. RefreshUpdatePage turns those
 * fields, the operator permission and the policy check into the page state, the menu label, and
 * one reason why applying is blocked.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class MainWindow
{
    void ConfigureUpdatePage(MenuWindow menu)
    {
        // The Check callback discards its task, so errors surface only through the status set
        // inside CheckManagedUpdateAsync.
        updatePage=new(()=>_=CheckManagedUpdateAsync(),()=>InstallUpdate());
        ((System.Windows.Controls.ContentControl)menu.FindName("UpdatePageHost")).Content=updatePage;
        ((System.Windows.Controls.TabControl)((System.Windows.Controls.TabItem)menu.FindName("SystemTab")).Content).SelectionChanged+=(_,_)=>RefreshUpdatePage();
        RefreshUpdatePage();
    }
    /// <summary>
    /// Needs a current operator session that has not expired and holds POS_SOFTWARE_UPDATE.
    /// </summary>
    bool OperatorUpdateAuthorized=>operatorSession?.Current is {ExpiresAtUtc.UtcDateTime:var expires}&&expires>DateTime.UtcNow&&operatorSession.Current.Capabilities.Contains("POS_SOFTWARE_UPDATE");
    /// <summary>
    /// Applying needs the operator permission, a LIVE channel identity, captured telemetry, and
    /// the policy check on binding, terminal capability, offer presence and the busy flag.
    /// </summary>
    bool UpdateAuthorized=>OperatorUpdateAuthorized
        &&updateIdentity?.Channel==DeviceReleaseChannel.LIVE
        &&updateTelemetry is not null
        &&Jallavan.Pos.Desktop.Runtime.UpdateUiPolicy.CanApply(
            DeviceFirstRunState.HasUsableBinding(),
            Jallavan.Pos.Desktop.Runtime.UpdateUiPolicy.RequiredTerminalCapability(
                new CodeDefinedCapabilityRegistry(null)),updateTelemetry,availableUpdate is not null,updateBusy);
    void RefreshUpdatePage()
    {
        MenuButton.Content=Jallavan.Pos.Desktop.Runtime.UpdateUiPolicy.MenuLabel(availableUpdate is not null);
        MenuButton.ToolTip=availableUpdate is null ? null : "Menu → System → Update";
        // The blocked reason is chosen in order: permission, busy, runtime not connected, no
        // offer, then the generic requirement. For example, a permitted, idle, connected operator
        // with an offer on a non-LIVE channel gets the last message.
        var blocked=UpdateAuthorized ?"" : !OperatorUpdateAuthorized ? "Operator login with Software Update permission required. Open System → Recovery to sign in." : updateBusy ? "Update is already in progress." : updateSession is null||updateStore is null||updateIdentity is null ? "Update runtime is not connected." : availableUpdate is null ? "No compatible update offer. Use Check to refresh." : "Canonical TESTER identity, Terminal capability and Update Agent readiness are required.";
        updatePage?.SetState(CurrentSoftwareVersion,updateLatest,updateStatus,updateDetail,UpdateAuthorized,blocked);
    }
    void UpdateProgress(string status,string detail="") { updateStatus=status;updateDetail=detail;RefreshUpdatePage(); }
    internal bool ManagedUpdateBusy=>updateBusy;
    internal static string CurrentSoftwareVersion=>PosRuntimeMetadata.InstalledVersion(typeof(MainWindow).Assembly);
    internal void ConfigureManagedUpdates(TesterCentralRuntimeSession session,TesterLocalOperationalStore store,DeviceBootstrapIdentity identity)
    {
        updateSession=session;updateStore=store;updateIdentity=identity;ConfigureOperatorRecovery(session,identity);RefreshUpdatePage();
        // The timer is stopped when the window closes, so ticks stop after close.
        updateTimer.Tick+=async(_,_)=>await CheckManagedUpdateAsync();updateTimer.Start();Closed+=(_,_)=>updateTimer.Stop();
        _=CheckManagedUpdateAsync();
    }
    async Task CheckManagedUpdateAsync()
    {
        if(updateBusy){UpdateProgress("BUSY","Update is already in progress.");return;}
        if(updateSession is null){UpdateProgress("CHECK_UNAVAILABLE","Update runtime is not connected. No update was started.");return;}
        UpdateProgress("CHECKING","Checking for a compatible update…");
        try
        {
            var pending=Path.Combine(ManagedUpdatePaths.Root,"pending-status.json");
            // The pending file is deleted only after its report succeeds. If the report throws,
            // the file stays and is sent again on the next check.
            if(File.Exists(pending)){await updateSession.ReportUpdateAsync(ManagedUpdatePaths.Read<PosUpdateReport>(pending));File.Delete(pending);}
            var runtime=PosRuntimeMetadata.Capture(typeof(MainWindow).Assembly,AppContext.BaseDirectory,DateTimeOffset.UtcNow);
            // Telemetry is stored before the network calls and is not cleared on failure, while
            // the catch resets availableUpdate.
            updateTelemetry=runtime;
            await updateSession.ReportUpdateAsync(new(Guid.NewGuid(),null,null,CurrentSoftwareVersion,SoftwareChannel.STABLE,PosUpdateStage.CHECKED,null,false,false,false,0,runtime));
            var check=await updateSession.CheckUpdateAsync(CurrentSoftwareVersion,1);
            availableUpdate=check.Latest;
            // With no offer, the latest version shown falls back to the installed version.
            updateLatest=check.Latest?.Version??CurrentSoftwareVersion;
            UpdateProgress(check.Availability);
        }
        catch { availableUpdate=null;UpdateProgress("CHECK_UNAVAILABLE","Update check unavailable; retry or manual check."); }
    }
}
