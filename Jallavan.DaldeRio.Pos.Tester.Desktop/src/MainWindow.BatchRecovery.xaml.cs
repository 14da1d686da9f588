/*
 * Runs a two-step operator workflow for one fixed batch of twelve sales: first prepare a plan,
 * then execute that frozen plan after a confirmation dialog. PrepareAsync reuses checkpointed
 * intents or builds them from local targets, then asks the remediation service for a plan. It
 * enables confirm only when both the proof validity and the operator session leave at least the
 * ready margin. ConfirmAsync checks the same conditions against the action margin, executes the
 * plan and recomputes store readiness. RunExclusiveAsync wraps either step, locking the inputs and
 * turning any exception into a status message. The plan field carries state from preparation to
 * confirmation.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class MainWindow
{
    private sealed partial class BatchRecoveryPage
    {
        private async Task PrepareAsync()
        {
            // Timing starts here, and prepareUiCompletedAtUtc stays null unless every step below
            // succeeds, so a failed preparation records no completion time.
            prepareUiTick = Stopwatch.GetTimestamp();
            prepareUiStartedAtUtc = DateTimeOffset.UtcNow;
            prepareUiCompletedAtUtc = null;
            // Called before any check, so it runs even when the guard below throws.
            InvalidatePlan();
            // Every remediation dependency must be present, the attestation must be ticked and
            // both texts must be non-blank; the thrown exception reaches RunExclusiveAsync, which
            // reports it.
            if (mainWindow.remediation is null || mainWindow.operatorSession is null || mainWindow.remediationDevice is null || mainWindow.remediationBusinessPath is null
                || attestation.IsChecked != true || string.IsNullOrWhiteSpace(reason.Text) || string.IsNullOrWhiteSpace(evidence.Text))
                throw new UnauthorizedAccessException("EXACT_BATCH_ATTESTATION_REQUIRED");

            status.Text = "PREPARING exact 12: authorization / local dry-runs / fresh Central proofs. NO MUTATION.";
            // A checkpoint for this batch id takes priority, and its intents are used as they are,
            // so the reason and evidence typed now do not replace theirs.
            var checkpoint = await LocalRemediationSecurityAudit.ReadBatchAsync(mainWindow.remediationBusinessPath, Exact12RecoveryPolicy.BatchId, mainWindow.remediationDevice, mainWindow.operatorSession, Exact12RecoveryPolicy.SaleIds, CancellationToken.None);
            IReadOnlyList<RemediationIntent> intents;
            if (checkpoint is not null)
            {
                intents = checkpoint.Intents;
            }
            else
            {
                var targets = await LocalRemediationTargets.ReadAsync(mainWindow.remediationBusinessPath, mainWindow.remediationDevice, mainWindow.operatorSession, CancellationToken.None);
                // The count check alone would accept twelve targets with a repeated id, but the
                // hash set collapses the repeat, so SetEquals rejects it.
                if (targets.Count != 12 || !targets.Select(t => t.SaleId).ToHashSet().SetEquals(Exact12RecoveryPolicy.SaleIds))
                    throw new InvalidOperationException("EXACT_12_LOCAL_SET_MISMATCH");
                var built = new List<RemediationIntent>();
                // Ordering by SaleId makes the intent order independent of the order the targets
                // were read in.
                foreach (var target in targets.OrderBy(t => t.SaleId))
                {
                    var prior = await LocalRemediationTargets.PriorIntentAsync(mainWindow.remediationBusinessPath, target, mainWindow.remediationDevice, mainWindow.operatorSession, CancellationToken.None);
                    // A stored prior intent is reused with its own operation id and texts; only
                    // targets without one get a new Guid and the current reason and evidence.
                    built.Add(prior ?? new RemediationIntent(Guid.NewGuid(), target, HistoricalSaleDisposition.SAFE_TO_ABANDON, reason.Text, evidence.Text, "Operator confirms all exact 12 audited Sales were tests: no money collected and no goods delivered."));
                }
                intents = built;
            }

            // Reports carry dry-runs done and proofs done. They are marshalled to the UI thread,
            // and the text is changed only while busy and before a plan exists, so a late report
            // cannot overwrite the ready message.
            var progress = new Progress<(int, int)>(p =>
                status.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (plan is null && busy)
                        status.Text = $"PREPARING: dry-run {p.Item1}/12; proof {p.Item2}/12. NO MUTATION.";
                })));
            plan = await mainWindow.remediation.PrepareBatchAsync(Exact12RecoveryPolicy.BatchId, intents, Exact12RecoveryPolicy.SaleIds, CancellationToken.None, progress);
            renderedTick = Stopwatch.GetTimestamp();
            // Proof validity and session expiry must each leave at least MinimumReady; the session
            // must also belong to the plan's operator and hold the POS_REMEDIATION capability.
            if (plan.RemainingValidity < BatchConfirmationWindow.MinimumReady
                || mainWindow.operatorSession.Current is not { } current
                || current.OperatorId != plan.OperatorId
                || !current.Capabilities.Contains("POS_REMEDIATION")
                || current.ExpiresAtUtc - DateTimeOffset.UtcNow < BatchConfirmationWindow.MinimumReady)
                throw new InvalidOperationException("ABANDONMENT_CONFIRMATION_WINDOW_TOO_SHORT");

            status.Text = $"READY TO CONFIRM — NO MUTATION. Dry-run PASS 12/12; fresh server-proof PASS 12/12.\nBatch: {plan.BatchId}\nOperator: {plan.OperatorId}\nPlan: {plan.PlanFingerprint}\nSAFE_TO_ABANDON → ABANDONED. Financial/inventory effect: 0.\n"
                + string.Join("\n", plan.Intents.Select(i => $"{i.Target.SaleId} / operation {i.OperationId} / {i.Reason} / {i.EvidenceReference}"));
            // The seconds are floored, so 47.8 s of remaining validity shows as 47s.
            viewport.Freshness.SetCurrentValue(TextBlock.TextProperty, $"READY — {Math.Floor(plan.RemainingValidity.TotalSeconds)}s proof validity remaining. Confirm closes below 15s. Exact 12/12; no mutation.");
            // The same check repeats at Loaded priority, after the status text has been laid out,
            // so confirm is enabled only if time spent rendering has not pushed validity below the
            // margin.
            await status.Dispatcher.InvokeAsync(() =>
            {
                if (plan.RemainingValidity < BatchConfirmationWindow.MinimumReady
                    || mainWindow.operatorSession.Current is not { } active
                    || active.OperatorId != plan.OperatorId
                    || !active.Capabilities.Contains("POS_REMEDIATION")
                    || active.ExpiresAtUtc - DateTimeOffset.UtcNow < BatchConfirmationWindow.MinimumReady)
                    throw new InvalidOperationException("ABANDONMENT_CONFIRMATION_WINDOW_TOO_SHORT");
                confirm.IsEnabled = true;
            }, DispatcherPriority.Loaded);

            // Measures from the plan's return to the point where confirm was enabled.
            renderingMilliseconds = Stopwatch.GetElapsedTime(renderedTick).TotalMilliseconds;
            mainWindow.RecoveryRenderMilliseconds = renderingMilliseconds;
            mainWindow.RecoveryPrepareMilliseconds = Stopwatch.GetElapsedTime(prepareUiTick).TotalMilliseconds;
            prepareUiCompletedAtUtc = DateTimeOffset.UtcNow;
            diagnostics?.RecordPreparation(plan.PreparationTiming);
            diagnostics?.Record("ReadyStateObserved", null, null, null);
        }

        private async Task ConfirmAsync()
        {
            diagnostics?.Record("ConfirmHandlerEntered", null, null, null);
            if (mainWindow.remediation is null || plan is null || attestation.IsChecked != true)
                throw new UnauthorizedAccessException("FROZEN_BATCH_REQUIRED");

            // Copying plan to a local keeps the checks, the dialog and the execution on one plan
            // object even if the field changes in between.
            var frozen = plan;
            // This stage uses the MinimumAction margin instead of the MinimumReady margin that
            // preparation used.
            if (frozen.RemainingValidity < BatchConfirmationWindow.MinimumAction
                || mainWindow.operatorSession?.Current is not { } current
                || current.OperatorId != frozen.OperatorId
                || !current.Capabilities.Contains("POS_REMEDIATION")
                || current.ExpiresAtUtc - DateTimeOffset.UtcNow < BatchConfirmationWindow.MinimumAction)
                throw new UnauthorizedAccessException("FROZEN_BATCH_EXPIRED_OR_UNAUTHORIZED");

            diagnostics?.Record("HandlerPreconditionsPassed", null, null, null);
            diagnostics?.Record("ConfirmationDialogOpening", null, null, null);
            // No is the default button, so dismissing the dialog with Enter declines.
            var answer = MessageBox.Show($"Batch {frozen.BatchId}\n12 audited Sales\nOperator {frozen.OperatorId}\nSAFE_TO_ABANDON → ABANDONED\nExpected financial/inventory effects = 0\nPlan {frozen.PlanFingerprint}\nExecute this exact frozen plan?", "Confirm exact-12 Recovery", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            diagnostics?.Record(answer == MessageBoxResult.Yes ? "ConfirmationYesObserved" : "ConfirmationDeclinedObserved", null, null, null);
            // The dialog may stay open for a long time, so the checks repeat before confirm is
            // enabled again.
            if (answer != MessageBoxResult.Yes)
            {
                // After a decline, confirm is enabled again only if the same frozen plan still
                // passes the action checks; otherwise InvalidatePlan runs and a complete fresh preparation is
                // required.
                if (frozen.RemainingValidity >= BatchConfirmationWindow.MinimumAction
                    && mainWindow.operatorSession?.Current is { } again
                    && again.OperatorId == frozen.OperatorId
                    && again.Capabilities.Contains("POS_REMEDIATION")
                    && again.ExpiresAtUtc - DateTimeOffset.UtcNow >= BatchConfirmationWindow.MinimumAction)
                {
                    confirm.IsEnabled = true;
                }
                else
                {
                    InvalidatePlan();
                    status.Text = "Prepared batch expired or Operator changed. NO EXECUTION. Prepare a complete fresh proof set after canonical authorization.";
                }
                return;
            }

            diagnostics?.Record("CanonicalExecutionBoundary", null, null, null);
            // The fingerprint is passed with the plan it came from.
            var results = await mainWindow.remediation.ExecuteBatchAsync(frozen, frozen.PlanFingerprint, CancellationToken.None);
            diagnostics?.Record("CanonicalExecutionReturned", null, null, null);
            // Readiness is read again from the business path and the tester's local operational
            // store rather than taken from the execution results.
            var readiness = await SaleAbandonmentCoordinator.ReadinessAsync(mainWindow.remediationBusinessPath, TesterLocalOperationalStore.DefaultPath(PosReleaseIdentity.Current.Namespace), CancellationToken.None);
            status.Text = $"Batch {frozen.BatchId}: completed {results.Count}/12. Both stores consistent: {readiness.Consistent}. Readiness is recomputed, never forced READY.";
            // The executed plan is invalidated so the same plan cannot be confirmed a second time.
            InvalidatePlan();
            mainWindow.RefreshUpdatePage();
            diagnostics?.Record("ConfirmHandlerExited", null, null, null);
        }

        private async Task RunExclusiveAsync(Func<Task> work)
        {
            // Re-entry guard: a second click while work runs returns without doing anything.
            if (busy) return;
            busy = true;
            // Confirm is not re-enabled in the finally block; only the prepare and decline paths
            // turn it back on.
            prepare.IsEnabled = confirm.IsEnabled = cancel.IsEnabled = false;
            foreach (var control in otherControls.Concat(new Control[] { reason, evidence, attestation }))
                control.IsEnabled = false;
            try
            {
                try
                {
                    await work();
                }
                catch (Exception exception)
                {
                    diagnostics?.Record("WorkException", null, null, exception);
                    // The prefix reads plan before InvalidatePlan below, so the PARTIAL count
                    // reflects the plan that failed.
                    var prefix = plan is not null && plan.State == "PARTIAL"
                        ? $"Batch {plan.BatchId}: PARTIAL; observed completed {plan.Completed.Count}/12. Canonical resume requires complete fresh preparation. "
                        : "PREPARE/EXECUTION INVALIDATED. NO pre-execution Sale mutation. ";
                    status.Text = prefix + SafeOperatorOutcome(exception);
                    InvalidatePlan();
                }
            }
            finally
            {
                // The finally block unlocks the inputs even if the catch block itself throws.
                busy = false;
                prepare.IsEnabled = cancel.IsEnabled = true;
                foreach (var control in otherControls.Concat(new Control[] { reason, evidence, attestation }))
                    control.IsEnabled = true;
            }
        }
    }
}
