/*
 * Runs the operator-started software update as one guarded sequence on the UI thread. It first
 * checks for a running update, authority, an offered release (if none, it only starts a check), a
 * connected runtime and update authorization. Then it validates the release and permission,
 * verifies local integrity, consults PosUpdateSafety and asks the user to confirm. After that it
 * downloads and verifies the package, writes a plan and hands it to an external agent before
 * closing the POS. Progress goes to UpdateProgress, and once an operation id exists, stage reports
 * also go to the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class MainWindow
{
    private async void InstallUpdate()
    {
        if (updateBusy) { UpdateProgress("BUSY", "Update is already in progress."); return; }
        if (!OperatorUpdateAuthorized) { UpdateProgress("NOT_AUTHORIZED", "OPERATOR_AUTHORITY_NOT_CONNECTED"); return; }
        if (availableUpdate == null)
        {
            await CheckManagedUpdateAsync();
            return;
        }
        if (updateSession == null || updateStore == null || updateIdentity == null)
        {
            UpdateProgress("NOT_READY", "Update runtime is not connected. No update was started.");
            return;
        }
        if (!UpdateAuthorized)
        {
            UpdateProgress("NOT_AUTHORIZED", "Canonical identity / Terminal capability / Update Agent required.");
            return;
        }
        updateBusy = true;
        // Saved so finally restores the window's previous enabled state, not simply true.
        var wasEnabled = IsEnabled;
        // Both stay null until the user confirms, and the catch block sends a FAILED report only
        // when both are set. Errors in the earlier checks, or a cancelled confirmation, therefore
        // report nothing to the server.
        Guid? operationId = null;
        PosSoftwareRelease? release = null;
        try
        {
            // Works from a local copy, so later changes to availableUpdate do not affect this run.
            var offered = availableUpdate;
            PosUpdateArtifactPolicy.Validate(offered, CurrentSoftwareVersion, 1);
            if (operatorSession == null)
                throw new UnauthorizedAccessException("OPERATOR_LOGIN_REQUIRED");
            // Permission is checked here and again just before the plan is written, because
            // download and verification take time in between.
            await operatorSession.RequireAsync("POS_SOFTWARE_UPDATE");
            var integrity = await updateStore.VerifyAsync(updateIdentity.TenantId,updateIdentity.StoreId,updateIdentity.TerminalId,updateIdentity.DeviceId);
            // Any non-null reason blocks the update. An open menu does not block it when the
            // update page itself owns input. The space requirement uses checked arithmetic, so
            // overflow throws instead of wrapping; for example, a 100 MB package needs 600 MB +
            // 256 MB = 856 MB free.
            var safetyReason = PosUpdateSafety.BlockedReason(new(
                _payment != null,
                _payment?.IsCompleting==true,
                _newEditor!=null || _menuOpen && !(Content is MenuWindow { UpdatePageOwnsInput:true }),
                integrity.Health==LocalOperationalHealth.HEALTHY,
                DeviceFirstRunState.HasUsableBinding(),
                false,
                new DriveInfo(Path.GetPathRoot(ManagedUpdatePaths.Root)!).AvailableFreeSpace,
                checked(offered.Bytes*6+256L*1024*1024),
                _cart.Count==0));
            if (safetyReason!=null) throw new InvalidOperationException(safetyReason);
            // Cancelling returns before an operation id exists, so finally simply restores the
            // window.
            if (MessageBox.Show($"{CurrentSoftwareVersion} → {offered.Version}\nA POS újraindul. / POS sẽ khởi động lại.",
                "JALLAVAN Update",MessageBoxButton.OKCancel)!=MessageBoxResult.OK) return;
            UpdateProgress("DOWNLOADING","");
            IsEnabled=false;
            operationId=Guid.NewGuid();
            release=offered;
            await updateSession.ReportUpdateAsync(new PosUpdateReport(Guid.NewGuid(),operationId,offered.ReleaseId,
                CurrentSoftwareVersion,SoftwareChannel.STABLE,PosUpdateStage.DOWNLOADING));
            // The client is disposed when the try block ends, including on failure.
            using var httpClient=await updateSession.CreateUpdateDownloadClientAsync();
            var staging=Path.Combine(ManagedUpdatePaths.Root,"staging");
            var archive=await PosUpdateDownloader.DownloadAsync(httpClient,offered,staging,CancellationToken.None,
                new Progress<double>(percent=>UpdateProgress("DOWNLOADING",$"{percent:0}%")));
            UpdateProgress("VERIFYING","");
            // Extraction runs on the thread pool to keep the UI responsive. The resulting digest
            // goes into the plan.
            var digest=await Task.Run(()=>PosUpdateDownloader.ExtractVerified(archive,offered,staging));
            await updateSession.ReportUpdateAsync(new PosUpdateReport(Guid.NewGuid(),operationId,offered.ReleaseId,
                CurrentSoftwareVersion,SoftwareChannel.STABLE,PosUpdateStage.VERIFIED));
            UpdateProgress("PREPARED","POS will close, apply the verified package and restart automatically.");
            var agent=Path.Combine(AppContext.BaseDirectory,"update-agent","Jallavan.Pos.ReleaseManager.exe");
            if(!File.Exists(agent)) throw new InvalidOperationException("UPDATE_AGENT_NOT_INSTALLED");
            // The plan records this process id, the install directory, the package digest, and the
            // binding file's path plus the SHA-256 hex of its current bytes.
            var plan=new ManagedUpdatePlan(operationId.Value,Environment.ProcessId,AppContext.BaseDirectory,
                digest,DeviceFirstRunState.BindingPath,Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(DeviceFirstRunState.BindingPath))),offered);
            await operatorSession.RequireAsync("POS_SOFTWARE_UPDATE");
            var planPath=Path.Combine(ManagedUpdatePaths.Root,"pending-plan.json");
            // The plan must be on disk before the agent starts, because the agent receives only
            // its path.
            ManagedUpdatePaths.Write(planPath,plan);
            if(Process.Start(new ProcessStartInfo(agent,$"--action managed-update --plan \"{planPath}\"")
                {UseShellExecute=false,CreateNoWindow=true})==null) throw new InvalidOperationException("UPDATE_AGENT_START_FAILED");
            // The agent is already running when the POS closes.
            Close();
        }
        catch(Exception error)
        {
            // The failure status is written to pending-status.json first and deleted only if the
            // server accepts the report. Reporting errors are swallowed so the original error is
            // still shown.
            if(operationId!=null&&release!=null)
            {
                var failureReport=new PosUpdateReport(Guid.NewGuid(),operationId,release.ReleaseId,
                    CurrentSoftwareVersion,SoftwareChannel.STABLE,PosUpdateStage.FAILED,"UPDATE_PREPARATION_FAILED");
                var reportPath=Path.Combine(ManagedUpdatePaths.Root,"pending-status.json");
                ManagedUpdatePaths.Write(reportPath,failureReport);
                try
                {
                    await updateSession.ReportUpdateAsync(failureReport);
                    File.Delete(reportPath);
                }
                catch { }
            }
            // Only InvalidOperationException messages are shown as they are, and every other
            // exception appears as UPDATE_DOWNLOAD_FAILED.
            UpdateProgress("FAILED",error is InvalidOperationException ? error.Message : "UPDATE_DOWNLOAD_FAILED");
            MessageBox.Show("Update unavailable: " + (error is InvalidOperationException?error.Message:"UPDATE_DOWNLOAD_FAILED"),
                "JALLAVAN Update");
        }
        finally
        {
            IsEnabled=wasEnabled;
            updateBusy=false;
            // Runs on every path, including the early cancel, so the update page shows the current
            // state.
            RefreshUpdatePage();
        }
    }
}
