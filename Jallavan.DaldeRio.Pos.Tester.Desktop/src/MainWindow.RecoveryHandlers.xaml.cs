/*
 * Event handlers for two recovery pages. The single-sale page runs a dry run for the selected
 * Sale, stores the resulting intent and enables apply, which re-checks that nothing changed since.
 * The batch page holds a prepared plan. Any edit to reason or evidence, unchecking the
 * attestation, cancelling or a failed timer check drops that plan and disables confirm. The timer
 * also refreshes the remaining-validity text. Work that awaits is routed through
 * RunExclusiveAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Jallavan.Application;
using Jallavan.Infrastructure;
namespace DorleNix;

public partial class MainWindow
{
	private sealed partial class SaleRecoveryPage
	{
		internal async void DryRun_Click(object? a, RoutedEventArgs b) => await RunExclusiveAsync(async () =>
		{
			if (mainWindow.remediation is null || targets.SelectedItem is not SaleAbandonmentTarget t || attestation.IsChecked != true) throw new UnauthorizedAccessException("EXACT_SALE_ATTESTATION_REQUIRED");
			// A recorded prior intent for this target is reused when one exists. Otherwise a new
			// intent is built with a fresh Guid and the SAFE_TO_ABANDON disposition from the
			// current reason and evidence text.
			RemediationIntent candidate = await LocalRemediationTargets.PriorIntentAsync(mainWindow.remediationBusinessPath, t, mainWindow.remediationDevice, mainWindow.operatorSession, default) ?? new(Guid.NewGuid(), t, HistoricalSaleDisposition.SAFE_TO_ABANDON, reason.Text, evidence.Text, "Operator confirms no money and no goods for exact selected Sale.");
			// Only a reused intent can fail here, because a new one was just built from these same
			// texts. A replay whose wording differs throws instead of silently replacing the
			// recorded reason.
			if (candidate.Reason != reason.Text || candidate.EvidenceReference != evidence.Text) throw new InvalidOperationException("RECOVERY_REPLAY_INTENT_CHANGED");
			// The dry run covers exactly one intent and a set holding only the selected SaleId, so
			// g[0] is its sole result.
			var g = await mainWindow.remediation.DryRunAsync([candidate], new HashSet<Guid>{ t.SaleId });
			// The intent is stored and apply enabled only after the dry run returned without
			// throwing.
			intent = candidate; status.Text = $"Dry run PASS: {g[0].BeforeSaleState} → {g[0].AfterSaleState}. Fresh authenticated Central absence is required again at execution."; apply.IsEnabled = true;
		});
		internal async void Apply_Click(object? a, RoutedEventArgs b) => await RunExclusiveAsync(async () =>
		{
			// On devices where Exact12RecoveryPolicy applies, single-sale apply is refused and the
			// batch page must be used.
			if (Exact12RecoveryPolicy.Applies(mainWindow.remediationDevice)) throw new UnauthorizedAccessException("EXACT_BATCH_REQUIRED");
			// The reason, evidence and selected Sale must still equal those of the dry-run intent.
			// Selecting another Sale after the dry run makes this throw.
			if (mainWindow.remediation is null || intent is null || attestation.IsChecked != true || intent.Reason != reason.Text || intent.EvidenceReference != evidence.Text || targets.SelectedItem is not SaleAbandonmentTarget selected || selected.SaleId != intent.Target.SaleId) throw new UnauthorizedAccessException();
			var g = await mainWindow.remediation.ExecuteAsync([intent], new HashSet<Guid>{ intent.Target.SaleId }); status.Text = "Canonical result: " + g[0].Result + ". Readiness is recomputed from both stores; it is not forced READY.";
		});
	}
	private sealed partial class BatchRecoveryPage
	{
		public bool busy; public RemediationBatchPlan? plan; public CheckBox attestation = null!; public MainWindow mainWindow = null!; public double renderingMilliseconds; public DateTimeOffset? prepareUiStartedAtUtc; public DateTimeOffset? prepareUiCompletedAtUtc; public RecoveryInteractionDiagnostics? diagnostics;
		public Button confirm = null!; public TextBlock status = null!; public Button prepare = null!, cancel = null!; public Control[] otherControls = null!; public TextBox reason = null!, evidence = null!; public RecoveryViewport viewport = null!; public DispatcherTimer expiryTimer = null!;
		public long prepareUiTick, renderedTick;

		/// <summary>
		/// When there is no plan, the nullable fields are null, SameOperator is false and
		/// RemainingValiditySeconds is 0.
		/// </summary>
		internal object DiagnosticsSnapshot() => new { Busy = busy, HasPlan = plan is not null, PlanFingerprint = plan?.PlanFingerprint, BatchId = plan?.BatchId, IntentCount = plan?.Intents.Count, ProofCount = plan?.Proofs.Count, FreshProofCount = plan?.Proofs.Count(p => p.Validation.FreshnessPassed), Attested = attestation.IsChecked == true, HasOperator = mainWindow.operatorSession?.Current != null, OperatorActive = mainWindow.operatorSession?.Current is { } owner && owner.ExpiresAtUtc > DateTimeOffset.UtcNow, HasRemediationCapability = mainWindow.operatorSession?.Current?.Capabilities.Contains("POS_REMEDIATION") == true, SameOperator = plan is not null && mainWindow.operatorSession?.Current?.OperatorId == plan.OperatorId, RemainingValiditySeconds = plan?.RemainingValidity.TotalSeconds ?? 0, EarliestProofValidUntilUtc = plan?.Proofs.Min(p => p.Proof.ValidUntilUtc), PreparationMilliseconds = plan?.PreparationTiming.TotalMilliseconds, RenderingMilliseconds = renderingMilliseconds, PrepareUiStartedAtUtc = prepareUiStartedAtUtc, PrepareUiCompletedAtUtc = prepareUiCompletedAtUtc, RecoveryPrepareMilliseconds = mainWindow.RecoveryPrepareMilliseconds, MaxProofAgeMilliseconds = plan?.Proofs.Max(p => p.Validation.MonotonicAgeMilliseconds + p.Validation.RoundTripMilliseconds), MinimumReadySeconds = BatchConfirmationWindow.MinimumReady.TotalSeconds, MinimumActionSeconds = BatchConfirmationWindow.MinimumAction.TotalSeconds };
		internal void InvalidatePlan() { diagnostics?.Record("PlanInvalidating"); plan = null; confirm.IsEnabled = false; }
		/// <summary>
		/// Does nothing while busy. Otherwise it drops the plan without executing anything.
		/// </summary>
		internal void Cancel_Click(object? a, RoutedEventArgs b) { if (busy) return; InvalidatePlan(); status.Text = "Cancelled prepared batch. NO EXECUTION. Prepare again to continue."; }
		internal void Reason_TextChanged(object? a, TextChangedEventArgs b) => InvalidatePlan();
		internal void Evidence_TextChanged(object? a, TextChangedEventArgs b) => InvalidatePlan();
		internal void Attestation_Unchecked(object? a, RoutedEventArgs b) => InvalidatePlan();
		internal void ExpiryTimer_Tick(object? a, EventArgs b)
		{
			// Skipped while busy. The plan is dropped if the operator is gone, is a different
			// operator, lacks POS_REMEDIATION, or if either the session or the plan has less than
			// MinimumAction left.
			if (!busy && plan is not null) { var o = mainWindow.operatorSession?.Current; if (o is null || o.OperatorId != plan.OperatorId || o.ExpiresAtUtc - DateTimeOffset.UtcNow < BatchConfirmationWindow.MinimumAction || !o.Capabilities.Contains("POS_REMEDIATION") || plan.RemainingValidity < BatchConfirmationWindow.MinimumAction) { InvalidatePlan(); status.Text = "Prepared batch expired or Operator changed. NO EXECUTION. Prepare a complete fresh proof set after canonical authorization."; } }
			// Seconds are floored, so 27.8s of validity shows as "27s".
			if (plan is not null) viewport.Freshness.SetCurrentValue(TextBlock.TextProperty, $"READY — {Math.Floor(plan.RemainingValidity.TotalSeconds)}s proof validity remaining. Confirm closes below 15s. Exact 12/12; no mutation.");
		}
		/// <summary>
		/// The expiry timer runs only while the page is loaded.
		/// </summary>
		internal void Page_Loaded(object? a, RoutedEventArgs b) => expiryTimer.Start(); internal void Page_Unloaded(object? a, RoutedEventArgs b) => expiryTimer.Stop();
		internal async void Prepare_Click(object? a, RoutedEventArgs b)
			=> await RunExclusiveAsync(PrepareAsync);
		internal void ReportProgress((int, int) p)
		{
			// BeginInvoke queues the update on the status control's dispatcher. The text changes
			// only while busy with no plan yet, so a report that arrives late cannot overwrite the
			// result shown after preparation. Item1 counts dry-runs and Item2 counts proofs, each
			// out of 12.
			status.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (plan is null && busy) status.Text = $"PREPARING: dry-run {p.Item1}/12; proof {p.Item2}/12. NO MUTATION.";
			}));
		}
		internal void EnableConfirm()
		{
			// The plan must be non-null. The check uses MinimumReady, whereas the timer uses
			// MinimumAction. If the plan or the operator session has too little time left, this
			// throws and confirm stays disabled.
			if (plan!.RemainingValidity < BatchConfirmationWindow.MinimumReady || mainWindow.operatorSession.Current is not { } o || o.OperatorId != plan.OperatorId || !o.Capabilities.Contains("POS_REMEDIATION") || o.ExpiresAtUtc - DateTimeOffset.UtcNow < BatchConfirmationWindow.MinimumReady)
				throw new InvalidOperationException("ABANDONMENT_CONFIRMATION_WINDOW_TOO_SHORT");
			confirm.IsEnabled = true;
		}
		internal async void Confirm_Click(object? a, RoutedEventArgs b)
		{
			// The diagnostic is recorded before RunExclusiveAsync is awaited.
			diagnostics?.Record("ConfirmClickCallbackEntered");
			await RunExclusiveAsync(ConfirmAsync);
		}
	}
}
