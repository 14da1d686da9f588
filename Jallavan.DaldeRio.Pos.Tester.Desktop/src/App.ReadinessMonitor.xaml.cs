/*
 * Runs a polling loop that judges, every two seconds until cancellation, whether this terminal is
 * provisioned and usable by a cashier. It bases that on local store health, the outbox, the sale
 * lifecycle, configuration, component presence and runtime telemetry. Each pass writes readiness
 * and parity evidence files under the managed-update root and pushes UI updates through the
 * dispatcher. Before looping, it seeds a sticky everReady flag from the previously written
 * readiness file. When the corrective runtime is healthy and a managed-update health operation id
 * was passed on the command line, it records update health and reports success. Errors in a pass
 * are shown as a readiness fault and the loop continues; only cancellation ends it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : System.Windows.Application
{
    private async Task MonitorReadinessAsync(MainWindow workspace, DeviceBootstrapIdentity identity, TesterLocalOperationalStore local, TesterRuntime saleRuntime, CancellationToken ct)
    {
        var readinessPath = Path.Combine(ManagedUpdatePaths.Root, "provisioning-state.json");
        var everReady = false;
        var operationalTitle = workspace.Title;
        // Loaded once on the thread pool and reused by every pass's fingerprint; it is null when
        // the cache load returns null.
        var offlineAuthority = await Task.Run(() => TesterCatalogueCache.TryLoad()?.OfflineAuthority, ct);
        try
        {
            // The previous state counts only if all four identity GUIDs match this device, so a
            // file left by a different binding never carries everReady over.
            if (File.Exists(readinessPath))
            {
                using JsonDocument jsonDocument = JsonDocument.Parse(File.ReadAllText(readinessPath));
                JsonElement rootElement = jsonDocument.RootElement;
                // Either a stored everReady of true or a stored stage of "READY" is enough.
                everReady = rootElement.GetProperty("tenantId").GetGuid() == identity.TenantId
                    && rootElement.GetProperty("storeId").GetGuid() == identity.StoreId
                    && rootElement.GetProperty("terminalId").GetGuid() == identity.TerminalId
                    && rootElement.GetProperty("deviceId").GetGuid() == identity.DeviceId
                    && ((rootElement.TryGetProperty("everReady", out var everReadyValue) && everReadyValue.GetBoolean())
                        || (rootElement.TryGetProperty("stage", out var stageValue) && stageValue.GetString() == "READY"));
            }
        }
        catch
        {
            // A malformed file, a missing property or a non-GUID value lands here, so the terminal
            // starts as never-ready.
            everReady = false;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var health = await local.VerifyAsync(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId, ct);
                var outbox = await local.OutboxDiagnosticsAsync(ct);
                // The flag is read once so that every step of this pass sees the same online
                // state.
                var online = realtimeOnline;
                if (online)
                {
                    try
                    {
                        // A drain failure is audited as DEGRADED and the pass continues; only
                        // cancellation of ct escapes, ending the loop.
                        await saleRuntime.DrainPendingSalesAsync(ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        TesterStartupAudit.Write("readiness-outbox-drain", "DEGRADED", SafeCode(ex));
                    }
                }

                var caughtUp = RealtimeCaughtUp(online, realtimeDetail);
                var saleLifecycle = await saleRuntime.SaleLifecycleSummaryAsync(ct);
                var saleResolved = !LocalSaleLifecycle.HasReadinessBlocker(saleLifecycle);
                var sequenceRecovered = await saleRuntime.VerifySequenceAsync(ct);
                var bootstrapped = await local.BootstrapMaterializedAsync(ct);
                var categories = await local.CategoriesAsync(ct);
                var taxClasses = await local.TaxClassesAsync(ct);
                // Requires at least one category, at least one tax class and local sale authority.
                var configuration = categories.Count > 0 && taxClasses.Count > 0 && saleRuntime.HasLocalSaleAuthority;
                // Only checks that the tester assembly file exists beside the executable.
                var components = File.Exists(Path.Combine(AppContext.BaseDirectory, "Jallavan.DaldeRio.Pos.Tester.Desktop.dll"));
                PosRuntimeTelemetry telemetry = null;
                try
                {
                    // A failed capture leaves telemetry null, which makes agent false below.
                    telemetry = PosRuntimeMetadata.Capture(typeof(MainWindow).Assembly, AppContext.BaseDirectory, DateTimeOffset.UtcNow);
                }
                catch
                {
                }

                var agent = telemetry?.Capability == "UPDATE_V1" && telemetry.ProtocolVersion == 1 && telemetry.UpdaterVersion == DorleNix.MainWindow.CurrentSoftwareVersion;
                bool firstRunBindingConfigured = DeviceFirstRunState.HasUsableBinding();
                bool registered = bootstrapped;
                bool readinessCaughtUp = caughtUp && saleResolved;
                // Inventory is treated as caught up whenever realtime is online.
                bool inventoryCaughtUp = online;
                bool healthy = health.Health == LocalOperationalHealth.HEALTHY;
                bool remediationResolved = health.Health != LocalOperationalHealth.RECOVERY_REQUIRED && saleLifecycle.RemediationBlocked == 0;
                // The last argument is true once any server sequence (0 or above) has been
                // applied.
                var evidence = new ProvisioningEvidence(firstRunBindingConfigured, registered, readinessCaughtUp, inventoryCaughtUp, healthy, sequenceRecovered, remediationResolved, configuration, components, agent, health.LastAppliedServerSequence >= 0);
                var stage = ProvisioningReadiness.Evaluate(evidence);
                // Usability is judged with the everReady value from before this pass. A terminal
                // reaching READY for the first time only affects later passes through the flag
                // stored below.
                var usable = PosRuntimeReadinessPolicy.CashierUsable(evidence, everReady);
                // Sticky: once READY is reached, everReady stays true for the life of this loop
                // even if later stages degrade.
                everReady |= stage == PosProvisioningStage.READY;
                // The status text is READY when the stage is READY, otherwise
                // LOCAL_VERIFIED_DEGRADED if usable, otherwise NOT_READY. For example, a degraded
                // stage on a terminal that was ready before may still be usable.
                ManagedUpdatePaths.Write(readinessPath, new PosRuntimeReadiness(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId, DorleNix.MainWindow.CurrentSoftwareVersion, stage.ToString(), stage == PosProvisioningStage.READY, everReady, usable, stage == PosProvisioningStage.READY ? "READY" : (usable ? "LOCAL_VERIFIED_DEGRADED" : "NOT_READY"), configuration, components, agent, health.LastAppliedServerSequence, DateTimeOffset.UtcNow));
                // Awaiting the dispatcher operation waits until the UI has applied the readiness
                // state.
                await Dispatcher.BeginInvoke(new Action(() => ApplyProvisioningReadiness(workspace, operationalTitle, health, caughtUp, saleLifecycle, saleResolved, sequenceRecovered, configuration, components, agent, stage, usable)));

                var receipt = offlineAuthority?.Receipt;
                // Lists are sorted by id and terminal-specific receipt fields are blanked, so the
                // fingerprint depends only on store-level configuration and not on result order or
                // on which terminal computes it.
                string[] parts = new string[6]
                {
                    identity.TenantId.ToString(),
                    identity.StoreId.ToString(),
                    JsonSerializer.Serialize(categories.OrderBy(x => x.Id)),
                    JsonSerializer.Serialize(taxClasses.OrderBy(x => x.Id)),
                    JsonSerializer.Serialize(offlineAuthority?.GenericPolicies?.OrderBy(x => x.PolicyId)),
                    JsonSerializer.Serialize(receipt == null ? null : receipt with
                    {
                        TerminalCode = "",
                        TerminalName = "",
                        LocalOccurrence = default(DateTime)
                    })
                };
                string fingerprint = PosParityContract.Fingerprint(parts);
                // The online value fills both connectivity slots; missing telemetry is recorded as
                // "UNAVAILABLE" with protocol 0.
                ManagedUpdatePaths.Write(Path.Combine(ManagedUpdatePaths.Root, "parity-contract.json"), new PosParityEvidence(DorleNix.MainWindow.CurrentSoftwareVersion, fingerprint, new CodeDefinedCapabilityRegistry(null).Hash, PosParityContract.CoreHash, stage.ToString(), online, online, telemetry?.Capability ?? "UNAVAILABLE", telemetry?.ProtocolVersion ?? 0));

                if (RestrictedShellPolicy.CorrectiveRuntimeHealthy(evidence, caughtUp))
                {
                    string[] commandLineArgs = Environment.GetCommandLineArgs();
                    int healthIndex = Array.IndexOf(commandLineArgs, "--managed-update-health");
                    // Needs the flag to be followed by a valid GUID and no health file for that
                    // operation yet, so health is written at most once per operation id.
                    if (healthIndex >= 0 && healthIndex + 1 < commandLineArgs.Length && Guid.TryParse(commandLineArgs[healthIndex + 1], out var operationId) && !File.Exists(ManagedUpdatePaths.Health(operationId)))
                    {
                        ManagedUpdatePlan managedUpdatePlan = ManagedUpdatePaths.Read<ManagedUpdatePlan>(Path.Combine(ManagedUpdatePaths.Root, "pending-plan.json"));
                        // A mismatch throws into the outer catch and shows as a readiness fault.
                        // Because no health file gets written, it repeats on every later pass.
                        if (managedUpdatePlan.OperationId != operationId || managedUpdatePlan.Release.Version != DorleNix.MainWindow.CurrentSoftwareVersion)
                        {
                            throw new InvalidOperationException("UPDATE_HEALTH_OPERATION_MISMATCH");
                        }

                        // Compares the lowercase hex SHA-256 of the current binding file with the
                        // hash recorded in the plan.
                        bool bindingMatches = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(DeviceFirstRunState.BindingPath))) == managedUpdatePlan.BindingSha256;
                        ManagedUpdatePaths.Write(ManagedUpdatePaths.Health(operationId), new ManagedUpdateHealth(operationId, DorleNix.MainWindow.CurrentSoftwareVersion, identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId, bindingMatches, true, true, sequenceRecovered, health.LastAppliedServerSequence));
                        var report = new PosUpdateReport(Guid.NewGuid(), operationId, managedUpdatePlan.Release.ReleaseId, DorleNix.MainWindow.CurrentSoftwareVersion, SoftwareChannel.STABLE, PosUpdateStage.SUCCEEDED, null, bindingMatches, true, true, health.LastAppliedServerSequence, null);
                        var statusPath = Path.Combine(ManagedUpdatePaths.Root, "pending-status.json");
                        // The report is persisted before sending, and the file is deleted only
                        // after a successful send. A failed send leaves the file on disk, and
                        // later passes skip this block because the health file now exists.
                        ManagedUpdatePaths.Write(statusPath, report);
                        try
                        {
                            await runtime.ReportUpdateAsync(report, ct);
                            File.Delete(statusPath);
                        }
                        catch
                        {
                        }
                    }
                }

                // Pending is outbox.Pending plus sale Pending, RetryDelayed and AuthBlocked, e.g.
                // 2 + 1 + 0 + 1 = 4. Conflicts take the larger of the health and outbox counts,
                // then add sale conflicts, rejections and remediation blocks.
                var snapshot = new TesterConnectionSnapshot(online, online, caughtUp, health.Health == LocalOperationalHealth.HEALTHY, saleRuntime.HasLocalSaleAuthority && usable, outbox.Pending + saleLifecycle.Pending + saleLifecycle.RetryDelayed + saleLifecycle.AuthBlocked, Math.Max(health.Conflicts, outbox.Conflicts) + saleLifecycle.Conflicts + saleLifecycle.Rejected + saleLifecycle.RemediationBlocked, outbox.Pending > 0 || realtimeDetail.Contains("RECONNECT", StringComparison.OrdinalIgnoreCase), outbox.LastAcceptedUtc, health.LastAppliedServerSequence, health.LastAppliedServerSequence, outbox.NextRetryUtc, outbox.LastError, $"Realtime: {realtimeDetail}; local: {health.Reference}; readiness: {stage}");
                await Dispatcher.BeginInvoke(new Action(() => ApplyConnectionSnapshot(workspace, snapshot)));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation during a pass exits the loop without showing a fault.
                break;
            }
            catch (Exception ex)
            {
                var safe = SafeCode(ex);
                // The safe code is computed before dispatch, so the UI closure does not capture
                // the exception.
                await Dispatcher.BeginInvoke(new Action(() => ShowReadinessFault(workspace, operationalTitle, safe)));
            }

            try
            {
                // A fixed two-second interval between passes; cancellation interrupts the wait and
                // ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }
}
