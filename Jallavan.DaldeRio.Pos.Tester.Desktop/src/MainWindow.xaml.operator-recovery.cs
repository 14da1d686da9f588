/*
 * Builds the in-code Recovery page and the operator remediation pipeline for Sales left on hold.
 * ConfigureOperatorRecovery wraps the central session as the operator session and wires a
 * SaleAbandonmentCoordinator over the local offline database. The page then takes the operator
 * through a fixed sequence: sign in, read the exact blocked-Sale set, dry-run one selected Sale,
 * then apply. Local closure state (the frozen intent and a busy flag) and the Apply button's
 * enabled state tie those steps together. Any edit after a dry-run disables Apply again.
 * SafeOperatorOutcome maps failures to fixed operator messages.
 */
using System;
using System.Linq;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;
using System.Net.Http;
using System.Text.Json;

namespace DorleNix;

public partial class MainWindow
{
    internal void ConfigureOperatorAccess(IOperatorSession session)=>operatorSession=session;
    /// <summary>
    /// The same TesterOperatorSession both answers login and logout on the page and gates the
    /// coordinator's remediation capability check.
    /// </summary>
    void ConfigureOperatorRecovery(TesterCentralRuntimeSession session,DeviceBootstrapIdentity identity)
    {
        var actors=new TesterOperatorSession(session);
        ConfigureOperatorAccess(actors);
        // The remediation device keeps the identity's tenant, store, terminal and device ids, with
        // Guid.Empty in the last slot.
        remediationDevice=new(identity.TenantId,identity.StoreId,identity.TerminalId,identity.DeviceId,Guid.Empty);
        // The business database path lives under the per-user local application data folder,
        // separated by the release namespace.
        var localRoot=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"JALLAVAN","POS",PosReleaseIdentity.Current.Namespace);
        remediationBusinessPath=System.IO.Path.Combine(localRoot,"offline.db");
        // The coordinator calls RequireAsync for POS_REMEDIATION on the operator session, so the
        // capability is checked again when the coordinator runs, not only in the page's own
        // guards.
        var coordinator=new SaleAbandonmentCoordinator(remediationBusinessPath,TesterLocalOperationalStore.DefaultPath(PosReleaseIdentity.Current.Namespace),actors,new SystemClock(),null,async ct=>await actors.RequireAsync("POS_REMEDIATION",ct),null);
        // Each remediation outcome is appended to a security audit stored at the same business
        // database path.
        remediation=new(remediationDevice,actors,coordinator,(outcome,ct)=>LocalRemediationSecurityAudit.AppendAsync(remediationBusinessPath,outcome,ct));
    }
    void ConfigureRecoveryPage(MenuWindow menu)
    {
        // The page is built only once per host. Later calls, such as those from
        // ConfigureRestrictedMenu on every readiness change, return here, leaving existing
        // controls and handlers in place.
        var host=(System.Windows.Controls.ContentControl)menu.FindName("RecoveryPageHost");if(host.Content is not null)return;
        var panel=new System.Windows.Controls.StackPanel{Margin=new(24)};
        // Setting the inherited foreground on the panel makes all text inside it black against the
        // white scroll viewer.
        System.Windows.Documents.TextElement.SetForeground(panel,System.Windows.Media.Brushes.Black);
        host.Content=new System.Windows.Controls.ScrollViewer{Content=panel,Background=System.Windows.Media.Brushes.White};
        var status=new System.Windows.Controls.TextBlock{TextWrapping=System.Windows.TextWrapping.Wrap,Text="Operator login required. Device authorization alone grants no administrative permission."};panel.Children.Add(status);
        var login=new System.Windows.Controls.TextBox{MaxLength=128};var password=new System.Windows.Controls.PasswordBox{MaxLength=1024};
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="Operator"});panel.Children.Add(login);panel.Children.Add(password);
        var signIn=new System.Windows.Controls.Button{Content="Sign in",Margin=new(0,8,0,8)};panel.Children.Add(signIn);
        var signOut=new System.Windows.Controls.Button{Content="Sign out"};panel.Children.Add(signOut);
        var targets=new System.Windows.Controls.ComboBox{DisplayMemberPath="SaleId",Margin=new(0,12,0,8)};panel.Children.Add(targets);
        var inspect=new System.Windows.Controls.Button{Content="Load exact blocked Sales",IsEnabled=false};panel.Children.Add(inspect);
        var reason=new System.Windows.Controls.TextBox{MaxLength=1000};var evidence=new System.Windows.Controls.TextBox{MaxLength=1000};
        var attestation=new System.Windows.Controls.CheckBox{Content="I confirm no money was collected and no goods were delivered for the selected Sale."};
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="Reason"});panel.Children.Add(reason);
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text="Evidence reference"});panel.Children.Add(evidence);panel.Children.Add(attestation);
        var dry=new System.Windows.Controls.Button{Content="Dry run selected Sale",IsEnabled=false};var apply=new System.Windows.Controls.Button{Content="Confirm canonical abandonment",IsEnabled=false};
        panel.Children.Add(dry);panel.Children.Add(apply);
        // Shared by the handlers below: intent is the frozen read that dry-run and apply work
        // from, and busy stops a second Inspect from overlapping a running read.
        BlockedSale? intent=null;bool busy=false;
        // A new read drops the frozen intent, the listed Sales and the attestation, so nothing read
        // earlier can be dry-run or applied; keepTargets leaves the listed Sales in place.
        void Reset(bool keepTargets){intent=null;attestation.IsChecked=false;if(!keepTargets)targets.ItemsSource=null;}
        async void Inspect_Click(object? _,System.Windows.RoutedEventArgs __)
        {
            // Returns silently when a read is already running, remediation is not configured,
            // there is no session, the session has expired, or it lacks POS_REMEDIATION.
            if(busy||remediation is null||operatorSession?.Current is not {ExpiresAtUtc.UtcDateTime:var expires} current||expires<=DateTime.UtcNow
                ||!current.Capabilities.Contains("POS_REMEDIATION"))return;
            // All three action buttons are disabled and earlier results are dropped before
            // reading, so nothing stale can be dry-run while the read is in flight.
            busy=true;inspect.IsEnabled=dry.IsEnabled=apply.IsEnabled=false;Reset(false);status.Text="Reading local transactions...";
            try
            {
                var localReads=new System.Collections.Generic.List<BlockedSale>(12);
                // Two reads run: one from 13 minutes ago and one from 14 minutes ago, each up to
                // now. Their rows are appended to localReads as returned.
                for(var minutes=13;minutes<=14;minutes++)
                {
                    var start=(DateTimeOffset.UtcNow-TimeSpan.FromMinutes(minutes)).ToString("O");
                    var batch=await remediation.LoadStartupFenceCandidatesAsync(start,DateTimeOffset.UtcNow.ToString("O"),50000);
                    // Paging continues while the batch holds at least 5000 rows per page read so
                    // far. For example, 4999 rows read no further page, while 5000 rows read one
                    // more. Reaching the tenth extra page throws instead.
                    string? continuation=batch.Count==0?null:batch[^1].SaleId.ToString("D");for(var page=0;batch.Count>=5000*(page+1);page++){if(page==9)throw new InvalidOperationException("LOCAL_READ_PAGE_BOUND_EXCEEDED");
                        // A further page must be non-empty and end on a SaleId greater than the
                        // previous last one. Otherwise the read is treated as incomplete and
                        // throws, which the catch below reports without any mutation.
                        var next=await remediation.LoadStartupFenceCandidatesAsync(start,DateTimeOffset.UtcNow.ToString("O"),50000,continuation);if(next.Count==0||next[^1].SaleId.CompareTo(batch[^1].SaleId)<=0)throw new InvalidOperationException("LOCAL_READ_NOT_TOTAL");batch.AddRange(next);continuation=next[^1].SaleId.ToString("D");}
                    localReads.AddRange(batch);
                }
                // A Sale qualifies only when it is on hold, both its block time and its last state
                // change are at least the skew allowance in the past, and its block reason is one
                // of the three listed. Results are sorted by SaleId.
                var exact=localReads.Where(r=>r.BlockState==SalePolicyRules.TransactionOnHold&&r.BlockedAt is not null&&r.BlockedAt.Value<=DateTimeOffset.UtcNow.AddMilliseconds(-SalePolicyRules.StartupFenceSkewMilliseconds)
                    &&r.StateChangedAt is not null&&r.StateChangedAt.Value<=DateTimeOffset.UtcNow.AddMilliseconds(-SalePolicyRules.StartupFenceSkewMilliseconds)
                    &&r.BlockReason is BlockReason.ScannerOffline or BlockReason.InventoryPending or BlockReason.OtherPosActive).OrderBy(r=>r.SaleId).ToList();
                // Any count other than exactly 12 stops here with no intent created, so Dry run
                // keeps returning early.
                if(exact.Count!=12){status.Text="Exact 12 local Sale set mismatch. STOP; no mutation.";return;}
                // The intent freezes the batch id, a scope with a fresh id and the remediation
                // device, the ordered Sale ids, the operator's session version, and the sum of net
                // totals. Dry-run and apply send these values back unchanged.
                targets.ItemsSource=exact;intent=new BlockedSale(Guid.NewGuid().ToString("D"),new(Guid.NewGuid(),Guid.Empty,remediationDevice),exact.Select(s=>s.SaleId).ToArray(),current.SessionVersion,exact.Sum(s=>s.NetTotalAmount));dry.IsEnabled=true;status.Text="Select the target Sale, read every item, then confirm attestation and dry-run.";
            }
            catch{status.Text="Local blocked-Sale read failed. No mutation was performed.";}
            finally{busy=false;inspect.IsEnabled=true;}
        }
        // Login and logout failures are logged and turned into operator messages, and the Update
        // tab is refreshed either way. The password box is cleared only after a successful login.
        async void SignIn_Click(object? _,System.Windows.RoutedEventArgs __)
        {
            try
            {
                await operatorSession!.LoginAsync(login.Text,password.Password);password.Password="";
                status.Text="Operator signed in. Secret was not persisted or displayed.";
            }
            catch(Exception exception)
            {
                TesterLocalDiagnostics.Append("OPERATOR_SIGN_IN_FAILED",exception);
                status.Text=SafeOperatorOutcome(exception);
            }
            RefreshOperatorRoutes(menu);
        }
        async void SignOut_Click(object? _,System.Windows.RoutedEventArgs __)
        {
            try{if(operatorSession is not null)await operatorSession.LogoutAsync();}catch(Exception exception)
            {
                TesterLocalDiagnostics.Append("OPERATOR_SIGN_OUT_FAILED",exception);
                status.Text=SafeOperatorOutcome(exception);
            }
            RefreshOperatorRoutes(menu);
        }
        // Changing the target Sale, reason or evidence clears the attestation and disables Apply,
        // so a dry-run must be repeated for the exact inputs being applied.
        targets.SelectionChanged+=(_,_)=>{attestation.IsChecked=false;apply.IsEnabled=false;};
        reason.TextChanged+=(_,_)=>{attestation.IsChecked=false;apply.IsEnabled=false;};
        evidence.TextChanged+=(_,_)=>{attestation.IsChecked=false;apply.IsEnabled=false;};
        attestation.Unchecked+=(_,_)=>apply.IsEnabled=false;
        // Runs only after a successful read has frozen an intent. With no Sale selected, the cast
        // gives null and reading its SaleId throws into the catch, which shows the generic failure
        // message.
        async void Dry_Click(object? _,System.Windows.RoutedEventArgs __)
        {
            if(remediation is null||intent is null)return;
            try
            {
                var target=(BlockedSale)targets.SelectedItem;
                // The request id is Guid.Empty and the final argument 0 for a dry-run, while Apply
                // sends a fresh request id.
                var dry=await remediation.DryRunAsync(new(intent.BatchId,target.SaleId.ToString("D"),intent.Scope,intent.ExpectedOperatorSessionVersion,intent.ExpectedSaleSetVersion,reason.Text,evidence.Text,Guid.Empty,0));
                status.Text=dry.Errors.Count==0?"Canonical dry-run passed for the selected Sale.":"Dry-run failed for "+target.SaleId+": "+string.Join(", ",dry.Errors)+". STOP; no automatic retry or mutation.";
                // Apply is enabled only when the attestation was already ticked and the dry-run
                // returned no errors. Ticking the box after the dry-run does not enable Apply by
                // itself.
                apply.IsEnabled=attestation.IsChecked==true&&dry.Errors.Count==0;
            }
            catch(Exception exception)
            {
                TesterLocalDiagnostics.Append("OPERATOR_DRY_RUN_FAILED",exception);
                status.Text=SafeOperatorOutcome(exception);
            }
        }
        async void Apply_Click(object? _,System.Windows.RoutedEventArgs __)
        {
            if(remediation is null||intent is null)return;
            try
            {
                // Each click sends a new request id.
                var target=(BlockedSale)targets.SelectedItem;var requestId=Guid.NewGuid();
                var result=await remediation.ApplyAsync(new(intent.BatchId,target.SaleId.ToString("D"),intent.Scope,intent.ExpectedOperatorSessionVersion,intent.ExpectedSaleSetVersion,reason.Text,evidence.Text,requestId,0));
                status.Text="Result: "+result.Outcome+"; server receipts="+result.ServerProofReceiptIds.Count.ToString()+".";
                // After a result, Apply and the attestation are reset, so a further apply needs a
                // new attestation and dry-run.
                apply.IsEnabled=false;attestation.IsChecked=false;
            }
            catch(Exception exception)
            {
                TesterLocalDiagnostics.Append("OPERATOR_APPLY_FAILED",exception);
                // On proof rejection the diagnostic text is kept on the Apply button's
                // DataContext, while the status shows only the mapped message.
                if(exception is SaleAbandonmentProofRejectedException proof)apply.DataContext=proof.Diagnostic.ToString();
                status.Text=SafeOperatorOutcome(exception);
                apply.IsEnabled=false;
            }
        }
        signIn.Click+=SignIn_Click;signOut.Click+=SignOut_Click;inspect.Click+=Inspect_Click;dry.Click+=Dry_Click;apply.Click+=Apply_Click;
        // The status, input and action controls, the host, and the controls in the array are
        // handed to ConfigureExactBatchRecovery after this page's own handlers are attached.
        ConfigureExactBatchRecovery(panel,status,reason,evidence,attestation,dry,apply,host,new System.Windows.Controls.Control[]{inspect,signIn,signOut,targets});
        // The starting state matches the Inspect guard. Dry run may start enabled, but it does
        // nothing until Inspect has frozen an intent.
        inspect.IsEnabled=dry.IsEnabled=operatorSession?.Current is {} signedIn&&signedIn.ExpiresAtUtc>DateTimeOffset.UtcNow&&signedIn.Capabilities.Contains("POS_REMEDIATION");
        RefreshOperatorRoutes(menu);
    }
    /// <summary>
    /// Arms are tried in order and the first match wins. For example, an InvalidOperationException
    /// carrying a Guid under Data["TargetSaleId"] gets the dry-run message even if its text is
    /// OPERATOR_RESPONSE_INVALID. Status-specific HttpRequestException arms precede the general
    /// one.
    /// </summary>
    internal static string SafeOperatorOutcome(Exception exception)=>exception switch
    {
        SaleAbandonmentProofRejectedException p=>"Proof failed for "+p.Diagnostic.TargetSaleId+": "+p.Diagnostic.FailedCheck+". STOP; no automatic retry.",
        InvalidOperationException{Message:"ABANDONMENT_BATCH_STATE_CHANGED"}=>"Frozen batch invalidated by local state change. Prepare the complete batch again; no automatic execution.",
        InvalidOperationException{Message:"EXACT_12_LOCAL_SET_MISMATCH"}=>"Exact 12 local Sale set mismatch. STOP; no mutation.",
        InvalidOperationException invalid when invalid.Data["TargetSaleId"] is Guid targetSaleId=>"Dry-run failed for "+targetSaleId+". STOP; no automatic retry or mutation.",
        InvalidOperationException{Message:"OPERATOR_RESPONSE_INVALID"}=>"Invalid Operator service response. No Operator session is available.",
        HttpRequestException{StatusCode:System.Net.HttpStatusCode.Unauthorized}=>"Sign in rejected (401). Check Operator login/password and account status. No Operator session is available.",
        HttpRequestException{StatusCode:System.Net.HttpStatusCode.Forbidden}=>"Permission denied (403). Authentication and capability authorization are separate. No action was performed.",
        HttpRequestException{StatusCode:System.Net.HttpStatusCode.TooManyRequests}=>"Too many attempts (429). Wait before one manual retry.",
        HttpRequestException=>"Operator service unavailable. Check the connection; no action was performed.",
        OperationCanceledException=>"Operator sign in timed out. Result unknown; do not repeatedly retry.",
        JsonException=>"Invalid Operator service response. No Operator session is available.",
        UnauthorizedAccessException=>"Operator authentication or permission required. No action was performed.",
        _=>"Operator operation failed. Review diagnostics; no automatic retry or Sale change."
    };
    /// <summary>
    /// Called after sign-in and sign-out so the update page re-evaluates operator permission
    /// straight away.
    /// </summary>
    void RefreshOperatorRoutes(MenuWindow menu)
    {
        ((System.Windows.Controls.TabItem)menu.FindName("UpdateTab")).Visibility=System.Windows.Visibility.Visible;
        RefreshUpdatePage();
    }
}
