/*
 * Records and reads back sale-abandonment remediation outcomes in an append-only SQLite table.
 * AppendAsync creates the table and its guard triggers on first use, then writes one JSON row per
 * outcome, including the batch checkpoint under a "Batch" property. ReadBatchAsync opens the same
 * file read-only, scans rows from newest to oldest, and returns the most recent checkpoint for a
 * batch. It returns that checkpoint only when it matches the calling operator, the device scope
 * and an exact set of sale ids.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
namespace Jallavan.Infrastructure;
public static class LocalRemediationSecurityAudit
{
 /// <summary>
 /// Returns null when the table does not exist yet or no row carries this batch id. Only the newest
 /// matching row is examined, because it either returns or throws. Its intents must cover exactly
 /// the allowlist: for allowlist {A,B}, intents [A,B,B] fail the count check, and [A,C] fail the
 /// set check.
 /// </summary>
 public static async Task<RemediationBatchCheckpoint?> ReadBatchAsync(string path,Guid batchId,DeviceScope scope,IAuthenticatedOperatorContext operators,IReadOnlySet<Guid> exactAllowlist,CancellationToken ct=default)
 { var actor=await operators.RequireAsync("POS_REMEDIATION",ct);await using(var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly}.ToString())){await c.OpenAsync(ct);using(var command=c.CreateCommand()){command.CommandText="SELECT count(*) FROM sqlite_master WHERE name='remediation_security_events'";if(Convert.ToInt32(await command.ExecuteScalarAsync(ct))==0)return null;command.CommandText="SELECT details_json FROM remediation_security_events ORDER BY rowid DESC";await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){using var document=JsonDocument.Parse(reader.GetString(0));if(!document.RootElement.TryGetProperty("Batch",out var batch)||batch.ValueKind==JsonValueKind.Null)continue;var checkpoint=JsonSerializer.Deserialize<RemediationBatchCheckpoint>(batch)!;if(checkpoint.BatchId!=batchId)continue;if(checkpoint.OperatorId!=actor.OperatorId||checkpoint.Scope.TenantId!=scope.TenantId||checkpoint.Scope.StoreId!=scope.StoreId||checkpoint.Scope.TerminalId!=scope.TerminalId||checkpoint.Scope.DeviceId!=scope.DeviceId||checkpoint.Intents.Count!=exactAllowlist.Count||!checkpoint.Intents.Select(i=>i.Target.SaleId).ToHashSet().SetEquals(exactAllowlist))throw new UnauthorizedAccessException("REMEDIATION_BATCH_RECOVERY_SCOPE_REQUIRED");foreach(var intent in checkpoint.Intents)CanonicalOperatorRemediation.RequireScope(scope,actor,intent.Target);return checkpoint;}return null;}}}
 /// <summary>
 /// The triggers abort any UPDATE or DELETE, so rows can only be added. The id is a version-7 GUID,
 /// which is time-ordered. A target's disposition is "ABANDONED" only when Result is exactly
 /// "COMPLETED". Reasons longer than 1000 characters are stored as the marker "REASON_TOO_LONG", so
 /// a 1001-character reason keeps no text.
 /// </summary>
 public static async Task AppendAsync(string path,RemediationSecurityOutcome outcome,CancellationToken ct=default)
 { await using var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadWriteCreate}.ToString());await c.OpenAsync(ct);using(var command=c.CreateCommand()){command.CommandText="CREATE TABLE IF NOT EXISTS remediation_security_events(id TEXT PRIMARY KEY,at_utc TEXT NOT NULL,operation TEXT NOT NULL,details_json TEXT NOT NULL);CREATE TRIGGER IF NOT EXISTS remediation_security_events_no_update BEFORE UPDATE ON remediation_security_events BEGIN SELECT RAISE(ABORT,'IMMUTABLE_AUDIT'); END;CREATE TRIGGER IF NOT EXISTS remediation_security_events_no_delete BEFORE DELETE ON remediation_security_events BEGIN SELECT RAISE(ABORT,'IMMUTABLE_AUDIT'); END;";await command.ExecuteNonQueryAsync(ct);command.CommandText="INSERT INTO remediation_security_events VALUES($id,$at,'SALE_ABANDONMENT',$details)";command.Parameters.AddWithValue("$id",Guid.CreateVersion7().ToString());command.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));command.Parameters.AddWithValue("$details",JsonSerializer.Serialize(new{outcome.OperatorId,outcome.Device.TenantId,outcome.Device.StoreId,outcome.Device.TerminalId,outcome.Device.DeviceId,outcome.Result,outcome.FailureReason,outcome.ProofDiagnostic,outcome.Batch,Targets=outcome.Intents.Select(i=>new{i.OperationId,i.Target.SaleId,i.Target.ExpectedSaleState,i.Target.ExpectedOutboxState,Disposition=outcome.Result=="COMPLETED"?"ABANDONED":"RECOMPUTE_FROM_CANONICAL_AUDIT",Reason=i.Reason.Length<=1000?i.Reason:"REASON_TOO_LONG"})}));await command.ExecuteNonQueryAsync(ct);}}
}
