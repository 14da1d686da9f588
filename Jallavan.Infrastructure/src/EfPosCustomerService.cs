/*
 * Reads and saves tenant-scoped point-of-sale customer profiles, stored as JSON in PostgreSQL,
 * over the context's own connection. Reads return one profile or pages of up to 200 ordered by id.
 * Saves run in one transaction under advisory locks. Each save is recorded under its operation id,
 * so a repeated operation returns the stored result instead of writing again. Optimistic version
 * checks reject stale writes.
 */
using Jallavan.Application; using Npgsql; using System.Text.Json; using System.Security.Cryptography; using System.Data.Common; using Microsoft.EntityFrameworkCore;
namespace Jallavan.Infrastructure;
public sealed class EfPosCustomerService{FoundationDbContext context;public EfPosCustomerService(FoundationDbContext db){context=db;}
/// <summary>
/// Rejects an empty tenant and any tenant other than the context's, before every query.
/// </summary>
void Check(Guid tenant){if(tenant==Guid.Empty||context.TenantId!=tenant)throw new InvalidOperationException("CUSTOMER_TENANT_MISMATCH");}
/// <summary>
/// A missing row makes the scalar non-string, which becomes KeyNotFoundException rather than a null
/// result.
/// </summary>
public async Task<PosCustomer>GetAsync(Guid tenant,Guid id,CancellationToken ct){Check(tenant);await context.Database.OpenConnectionAsync(ct);var c=(NpgsqlConnection)context.Database.GetDbConnection();await using var cmd=c.CreateCommand();cmd.CommandText="SELECT profile::text FROM jallavan.pos_customer_profiles WHERE tenant_id=@t AND id=@id";cmd.Parameters.AddWithValue("t",tenant);cmd.Parameters.AddWithValue("id",id);return await cmd.ExecuteScalarAsync(ct) is string s?JsonSerializer.Deserialize<PosCustomer>(s)!:throw new KeyNotFoundException("CUSTOMER_NOT_FOUND");}
/// <summary>
/// Fetches 201 rows to detect another page without a count query. With 201 rows, the first 200 are
/// returned and the cursor is the 200th id; the next call passes it as after to continue at ids
/// greater than it. A null after starts from the first id.
/// </summary>
public async Task<PosCustomerPage>ReadAsync(Guid tenant,Guid?after,CancellationToken ct){Check(tenant);await context.Database.OpenConnectionAsync(ct);var c=(NpgsqlConnection)context.Database.GetDbConnection();await using var cmd=c.CreateCommand();cmd.CommandText="SELECT id,profile::text FROM jallavan.pos_customer_profiles WHERE tenant_id=@tenant AND (@after::uuid IS NULL OR id>@after) ORDER BY id LIMIT 201";cmd.Parameters.AddWithValue("tenant",tenant);cmd.Parameters.Add(new NpgsqlParameter("after",NpgsqlTypes.NpgsqlDbType.Uuid){Value=after as object??DBNull.Value});await using var r=await cmd.ExecuteReaderAsync(ct);var items=new List<PosCustomer>();while(await r.ReadAsync(ct))items.Add(JsonSerializer.Deserialize<PosCustomer>(r.GetString(1))!);return new(items.Take(200).ToArray(),items.Count>200?items[199].Id:null);}
/// <summary>
/// The customer's version must already equal ExpectedVersion. The fingerprint hashes the whole
/// request as sent, not the normalized row, so a replay must match it byte for byte after
/// serialization.
/// </summary>
public async Task<PosCustomer>SaveAsync(DeviceScope scope,PosCustomerSave request,DateTimeOffset now,CancellationToken ct){Check(scope.TenantId);if(request.OperationId==Guid.Empty||request.ExpectedVersion<0||request.Customer.Version!=request.ExpectedVersion)throw new ArgumentException("CUSTOMER_REQUEST_INVALID");var row=request.Customer.Normalize();row.Validate();var fp=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));await context.Database.OpenConnectionAsync(ct);var c=(NpgsqlConnection)context.Database.GetDbConnection();await using var tx=await c.BeginTransactionAsync(ct);
 // Transaction-level advisory locks are released at commit or rollback, so there is no explicit
 // unlock.
 async Task Lock(string name){await using var l=new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended(@name,0))",c,tx);l.Parameters.AddWithValue("name",name);await l.ExecuteNonQueryAsync(ct);}
 // Taking the operation lock before the customer lock keeps the acquisition order the same for
 // every save.
 await Lock(scope.TenantId+":customer-operation:"+request.OperationId);
 await Lock(scope.TenantId+":customer:"+row.Id);
 // A recorded operation from another device or with a different fingerprint is refused. A matching
 // one returns the stored result. The reader is disposed before commit because the connection
 // cannot run another command while it is open.
 await using(var og=new NpgsqlCommand("SELECT device_id,fingerprint,result::text FROM jallavan.pos_customer_operations WHERE tenant_id=@t AND operation_id=@op",c,tx)){og.Parameters.AddWithValue("t",scope.TenantId);og.Parameters.AddWithValue("op",request.OperationId);await using var r=await og.ExecuteReaderAsync(ct);if(await r.ReadAsync(ct)){if(r.GetGuid(0)!=scope.DeviceId||r.GetString(1)!=fp)throw new InvalidOperationException("CUSTOMER_OPERATION_REUSED");var replay=JsonSerializer.Deserialize<PosCustomer>(r.GetString(2))!;await r.DisposeAsync();await tx.CommitAsync(ct);return replay;}}
 // A missing row yields version 0, so creating a customer needs ExpectedVersion 0.
 long oldVersion=0;await using(var get=new NpgsqlCommand("SELECT version FROM jallavan.pos_customer_profiles WHERE tenant_id=@t AND id=@id",c,tx)){get.Parameters.AddWithValue("t",scope.TenantId);get.Parameters.AddWithValue("id",row.Id);oldVersion=Convert.ToInt64(await get.ExecuteScalarAsync(ct)??0L);}
 // A stored profile flagged deleted cannot be saved again.
 await using(var deleted=new NpgsqlCommand("SELECT profile::text FROM jallavan.pos_customer_profiles WHERE tenant_id=@t AND id=@id",c,tx)){deleted.Parameters.AddWithValue("t",scope.TenantId);deleted.Parameters.AddWithValue("id",row.Id);var old=await deleted.ExecuteScalarAsync(ct) as string;if(old!=null&&JsonSerializer.Deserialize<PosCustomer>(old)!.IsDeleted)throw new InvalidOperationException("CUSTOMER_DELETED");}
 if(oldVersion!=request.ExpectedVersion)throw new DbUpdateConcurrencyException("CUSTOMER_REMOTE_CONFLICT");
 // For example, a stored version 3 with ExpectedVersion 3 is saved as version 4.
 var accepted=row with{Version=oldVersion+1};var json=JsonSerializer.Serialize(accepted);
 // Upsert on the tenant and id, replacing the version, profile and timestamp.
 await using(var ins=new NpgsqlCommand("INSERT INTO jallavan.pos_customer_profiles(tenant_id,id,version,profile,updated_at) VALUES(@t,@id,@v,@json::jsonb,@at) ON CONFLICT(tenant_id,id) DO UPDATE SET version=EXCLUDED.version,profile=EXCLUDED.profile,updated_at=EXCLUDED.updated_at",c,tx)){ins.Parameters.AddWithValue("t",scope.TenantId);ins.Parameters.AddWithValue("id",accepted.Id);ins.Parameters.AddWithValue("v",accepted.Version);ins.Parameters.AddWithValue("json",json);ins.Parameters.AddWithValue("at",now);await ins.ExecuteNonQueryAsync(ct);}
 // Stores the accepted JSON as the operation result, which is what a later replay returns.
 await using(var ev=new NpgsqlCommand("INSERT INTO jallavan.pos_customer_operations(tenant_id,operation_id,device_id,fingerprint,result,occurred_at) VALUES(@t,@op,@device,@fingerprint,@json::jsonb,@at)",c,tx)){ev.Parameters.AddWithValue("t",scope.TenantId);ev.Parameters.AddWithValue("op",request.OperationId);ev.Parameters.AddWithValue("device",scope.DeviceId);ev.Parameters.AddWithValue("fingerprint",fp);ev.Parameters.AddWithValue("json",json);ev.Parameters.AddWithValue("at",now);await ev.ExecuteNonQueryAsync(ct);}
 await tx.CommitAsync(ct);return accepted;
}}
