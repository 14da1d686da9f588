/*
 * Read-only lookups that support abandoning stuck local cash sales, each gated on an operator
 * holding "POS_REMEDIATION". ReadAsync lists candidate sales by joining local_sales to outbox,
 * then fills in each sale's sync conflict ids. ReasonAsync reports the outbox error code for one
 * target. PriorIntentAsync rebuilds an intent from an abandonment plan already recorded for the
 * sale.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
namespace Jallavan.Infrastructure;
public static class LocalRemediationTargets
{
 /// <summary>
 /// Returns "UNKNOWN" when there is no outbox row for the original operation or its last_error_code
 /// is NULL.
 /// </summary>
 public static async Task<string> ReasonAsync(string path,SaleAbandonmentTarget target,DeviceScope scope,IAuthenticatedOperatorContext operators,CancellationToken ct=default){var actor=await operators.RequireAsync("POS_REMEDIATION",ct);CanonicalOperatorRemediation.RequireScope(scope,actor,target);await using var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly}.ToString());await c.OpenAsync(ct);using var command=c.CreateCommand();command.CommandText="SELECT last_error_code FROM outbox WHERE operation_id=$op";command.Parameters.AddWithValue("$op",target.OriginalOperationId.ToString());var value=await command.ExecuteScalarAsync(ct);return value is null or DBNull?"UNKNOWN":Convert.ToString(value)??"UNKNOWN";}
 public static async Task<RemediationIntent?> PriorIntentAsync(string path,SaleAbandonmentTarget target,DeviceScope scope,IAuthenticatedOperatorContext operators,CancellationToken ct=default)
 {var actor=await operators.RequireAsync("POS_REMEDIATION",ct);CanonicalOperatorRemediation.RequireScope(scope,actor,target);
  // No recorded audit for the sale means there is no prior intent, so the method returns null.
  var raw=await SaleAbandonmentCoordinator.ReadAuditAsync(path,target.SaleId,ct);if(raw is null)return null;using var d=JsonDocument.Parse(raw);
  // The audit JSON must contain a "plan" property; GetProperty throws if it is absent.
  var plan=JsonSerializer.Deserialize<SaleAbandonmentPlan>(d.RootElement.GetProperty("plan"))!;
  // The stored plan's own target goes through the same scope check as the requested target,
  // because the two may differ.
  CanonicalOperatorRemediation.RequireScope(scope,actor,plan.Request.Target);
  var r=plan.Request;return new RemediationIntent(r.RemediationOperationId,r.Target,r.Disposition,r.Reason,r.EvidenceReference,r.OperatorAttestation);}
 public static async Task<IReadOnlyList<SaleAbandonmentTarget>> ReadAsync(string path,DeviceScope scope,IAuthenticatedOperatorContext operators,CancellationToken ct=default)
 {
  var actor=await operators.RequireAsync("POS_REMEDIATION",ct);var result=new List<SaleAbandonmentTarget>();
  await using(var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly}.ToString()))
  {
  await connection.OpenAsync(ct);await using(var command=connection.CreateCommand())
  {
  // A sale qualifies only when its outbox entry is in a failure state. A locally PENDING sale is
  // included only if its outbox row is CONFLICT, REJECTED or DEAD_LETTER.
  command.CommandText="SELECT s.sale_id,s.operation_id,s.tenant_id,s.store_id,s.terminal_id,s.device_id,s.sync_state,o.state,s.request_fingerprint,o.request_fingerprint FROM local_sales s JOIN outbox o ON o.operation_id=s.operation_id WHERE o.kind='CASH_SALE' AND s.sync_state IN ('PENDING','CONFLICT','REJECTED','DEAD_LETTER') AND o.state IN ('CONFLICT','REJECTED','DEAD_LETTER')";
  await using(var reader=await command.ExecuteReaderAsync(ct))
  {
  while(await reader.ReadAsync(ct))
  {
   // ConflictIds starts empty and is filled in the second pass below.
   var item=new SaleAbandonmentTarget(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),Guid.Parse(reader.GetString(3)),Guid.Parse(reader.GetString(4)),Guid.Parse(reader.GetString(5)),reader.GetString(6),reader.GetString(7),reader.GetString(8),Array.Empty<Guid>(),reader.GetString(9));
   // Every row goes through the scope check before it is added to the result.
   CanonicalOperatorRemediation.RequireScope(scope,actor,item);
   result.Add(item);
  }
  }
  // Conflict lookups run only after the sale reader's block has closed. Each lookup uses a
  // separate command and reader per target.
  for(var index=0;index<result.Count;index++)
  {
  using var conflicts=connection.CreateCommand();
  conflicts.CommandText="SELECT id FROM sync_conflicts WHERE operation_id=$op";conflicts.Parameters.AddWithValue("$op",result[index].OriginalOperationId.ToString());
  await using var reader=await conflicts.ExecuteReaderAsync(ct);var ids=new List<Guid>();
  while(await reader.ReadAsync(ct))ids.Add(Guid.Parse(reader.GetString(0)));
  // The record is replaced with a copy holding the ids. A sale with no sync_conflicts rows keeps
  // an empty list, and the ids come back in no specified order.
  result[index]=result[index] with{ConflictIds=ids};
  }
  return result;
  }
  }
 }
}
