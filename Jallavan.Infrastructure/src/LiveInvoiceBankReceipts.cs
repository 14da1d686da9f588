/*
 * Records and mirrors bank-transfer payment receipts for live invoices in PostgreSQL, and pushes
 * each receipt to the external invoice provider. ConfirmAsync validates a payment against the
 * invoice journal, the accepted offline sale and its payment, then stores one receipt row per
 * invoice under a per-invoice advisory lock. It copies the receipt into the journal and flags the
 * row as mirrored. ReplayAsync covers receipts that were committed but never mirrored.
 * SyncOneProviderReceiptAsync claims one row at a time and moves its provider_state among PENDING,
 * SENDING, UNKNOWN, REVIEW and SYNCED. CancelUnsettledAsync takes the same lock, so cancelling and
 * confirming the same invoice run one after the other.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class LiveInvoiceBankReceipts(ITenantDbContextFactory factory)
{
 /// <summary>
 /// Idempotent DDL: the constraints are dropped and re-added, tables are created only if missing,
 /// and the provider columns are added separately for tables created before those columns existed.
 /// PENDING payments are allowed only for TRANSFER, and TRANSFER return settlements only when the
 /// customer pays.
 /// </summary>
 public const string SchemaSql="ALTER TABLE jallavan.payments DROP CONSTRAINT IF EXISTS ck_payments_method;\r\n"+
"ALTER TABLE jallavan.payments ADD CONSTRAINT ck_payments_method CHECK (method IN ('CASH','CARD','TRANSFER'));\r\n"+
"ALTER TABLE jallavan.payments DROP CONSTRAINT IF EXISTS ck_payments_status;\r\n"+
"ALTER TABLE jallavan.payments ADD CONSTRAINT ck_payments_status CHECK (status='COMPLETED' OR (status='PENDING' AND method='TRANSFER'));\r\n"+
"ALTER TABLE jallavan.receipts DROP CONSTRAINT IF EXISTS ck_receipts_payment_method_snapshot;\r\n"+
"ALTER TABLE jallavan.receipts ADD CONSTRAINT ck_receipts_payment_method_snapshot CHECK (payment_method_snapshot IN ('CASH','CARD','TRANSFER'));\r\n"+
"ALTER TABLE jallavan.return_settlements DROP CONSTRAINT IF EXISTS ck_return_settlements_method;\r\n"+
"ALTER TABLE jallavan.return_settlements ADD CONSTRAINT ck_return_settlements_method CHECK (method IN ('CASH','CARD') OR (method='TRANSFER' AND direction='CUSTOMER_PAYS'));\r\n"+
"CREATE TABLE IF NOT EXISTS jallavan.invoice_bank_receipts(\r\n"+
" tenant_id uuid NOT NULL,store_id uuid NOT NULL,invoice_operation uuid NOT NULL,operation_id uuid NOT NULL,\r\n"+
" sale_id uuid NOT NULL,device_id uuid NOT NULL,receipt_json text NOT NULL,journal_mirrored boolean NOT NULL DEFAULT false,provider_state text NOT NULL DEFAULT 'PENDING',provider_error text,provider_next_at timestamptz NOT NULL DEFAULT now(),\r\n"+
" PRIMARY KEY(tenant_id,store_id,invoice_operation),UNIQUE(tenant_id,store_id,operation_id));\r\n"+
"ALTER TABLE jallavan.invoice_bank_receipts ADD COLUMN IF NOT EXISTS provider_state text NOT NULL DEFAULT 'PENDING';\r\n"+
"ALTER TABLE jallavan.invoice_bank_receipts ADD COLUMN IF NOT EXISTS provider_error text;\r\n"+
"ALTER TABLE jallavan.invoice_bank_receipts ADD COLUMN IF NOT EXISTS provider_next_at timestamptz NOT NULL DEFAULT now();\r\n"+
"CREATE TABLE IF NOT EXISTS jallavan.invoice_issuance_outbox(\r\n"+
" tenant_id uuid NOT NULL,store_id uuid NOT NULL,terminal_id uuid NOT NULL,device_id uuid NOT NULL,credential_id uuid NOT NULL,\r\n"+
" invoice_operation uuid NOT NULL,sale_id uuid NOT NULL,request_json text NOT NULL,state text NOT NULL DEFAULT 'PENDING',\r\n"+
" error text,next_attempt_at timestamptz NOT NULL DEFAULT now(),created_at timestamptz NOT NULL,\r\n"+
" PRIMARY KEY(tenant_id,store_id,invoice_operation),UNIQUE(tenant_id,store_id,sale_id));\r\n"+
"CREATE INDEX IF NOT EXISTS ix_invoice_issuance_pending ON jallavan.invoice_issuance_outbox(tenant_id,state,next_attempt_at);\r\n"+
"CREATE TABLE IF NOT EXISTS jallavan.invoice_client_capabilities(\r\n"+
" tenant_id uuid NOT NULL,device_id uuid NOT NULL,store_id uuid NOT NULL,terminal_id uuid NOT NULL,\r\n"+
" protocol integer NOT NULL,seen_at timestamptz NOT NULL,PRIMARY KEY(tenant_id,device_id));";
 /// <summary>
 /// Builds a raw ADO.NET command on the context's connection and enlists it in the context's
 /// current transaction, if there is one. Without that enlistment the advisory lock and the reads
 /// would run outside the caller's transaction.
 /// </summary>
 static DbCommand Command(FoundationDbContext db,string sql,params (string Name,object? Value)[] values)
 {var c=db.Database.GetDbConnection().CreateCommand();c.Transaction=db.Database.CurrentTransaction?.GetDbTransaction();c.CommandText=sql;foreach(var a in values){var p=c.CreateParameter();p.ParameterName=a.Name;p.Value=a.Value;c.Parameters.Add(p);}return c;}
 /// <summary>
 /// Cancels an invoice unless it is a transfer invoice that already has a bank receipt row. The
 /// transaction exists only to hold the advisory lock until the cancel finishes.
 /// </summary>
 public async Task<InvoiceTestDocument> CancelUnsettledAsync(DeviceScope scope,InvoiceTestStore journal,InvoiceTestService service,Guid operation,CancellationToken ct)
 {await using var db=factory.Create(scope.TenantId);var tx=await db.Database.BeginTransactionAsync(ct);try{
 // Transaction-scoped advisory lock keyed on tenant:store:invoice. It is the same key ConfirmAsync
 // uses, and it is released on commit or rollback.
 await using(var gate=Command(db,"SELECT pg_advisory_xact_lock(hashtextextended(@key,0))",("key",scope.TenantId+":"+scope.StoreId+":"+operation)))await gate.ExecuteNonQueryAsync(ct);
 var paid=journal.Get(scope.StoreId,operation)??throw new KeyNotFoundException("INVOICE_NOT_FOUND");
 // A transfer invoice with a recorded bank receipt needs a refund review, so it is refused here
 // instead of being cancelled.
 if(paid.Payment=="TRANSFER"){await using(var gate=Command(db,"SELECT COUNT(*) FROM jallavan.invoice_bank_receipts WHERE tenant_id=@t AND store_id=@s AND invoice_operation=@i",("t",scope.TenantId),("s",scope.StoreId),("i",operation))){if(Convert.ToInt64(await gate.ExecuteScalarAsync(ct))>0)throw new InvalidOperationException("INVOICE_PAID_TRANSFER_REFUND_REVIEW_REQUIRED");}}
 // The commit comes after the cancel, so the lock covers it. If the cancel throws, disposing
 // without a commit rolls back and frees the lock.
 var result=await service.CancelAsync(scope,operation,ct);await tx.CommitAsync(ct);return result;}finally{await tx.DisposeAsync();}
}
 /// <summary>
 /// Upserts the device's last-seen record with protocol fixed at 2. A repeat call from the same
 /// device overwrites its store, terminal and timestamp.
 /// </summary>
 public async Task RecordClientAsync(DeviceScope scope,DateTimeOffset now,CancellationToken ct)
 {await using var db=factory.Create(scope.TenantId);await db.Database.OpenConnectionAsync(ct);await using var cmd=Command(db,"INSERT INTO jallavan.invoice_client_capabilities(tenant_id,device_id,store_id,terminal_id,protocol,seen_at) VALUES(@t,@d,@s,@terminal,2,@at) ON CONFLICT(tenant_id,device_id) DO UPDATE SET store_id=@s,terminal_id=@terminal,protocol=2,seen_at=@at",("t",scope.TenantId),("d",scope.DeviceId),("s",scope.StoreId),("terminal",scope.TerminalId),("at",now));await cmd.ExecuteNonQueryAsync(ct);}
 /// <summary>
 /// Checks are done before any database work. PaidOn must fall between the invoice's issue date and
 /// today, both taken as Budapest local dates. For example, 22:30 UTC in summer is already the next
 /// local day. The amount must equal the invoice total exactly.
 /// </summary>
 public async Task<InvoicePaymentReceipt> ConfirmAsync(DeviceScope scope,InvoiceTestStore journal,InvoicePaymentConfirmation request,DateTimeOffset now,CancellationToken ct)
 {if(journal.Mode!="LIVE")throw new InvalidOperationException("INVOICE_MODE_MISMATCH");var doc=journal.Get(scope.StoreId,request.InvoiceOperation)??throw new KeyNotFoundException("INVOICE_NOT_FOUND");var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(now,"Europe/Budapest").DateTime);var issued=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(doc.CreatedAtUtc,"Europe/Budapest").DateTime);if(request.OperationId==Guid.Empty||doc.SourceSaleId is null||doc.Payment!="TRANSFER"||request.Amount<=0m||request.Amount!=doc.Total||request.PaidOn>today||request.PaidOn<issued||string.IsNullOrWhiteSpace(request.Actor)||request.Actor.Length>200)throw new ArgumentException("INVOICE_PAYMENT_INVALID");
 await using var db=factory.Create(scope.TenantId);var tx=await db.Database.BeginTransactionAsync(ct);try{
 // Serialises concurrent confirmations and cancellations of the same invoice until the commit.
 await using(var gate=Command(db,"SELECT pg_advisory_xact_lock(hashtextextended(@key,0))",("key",scope.TenantId+":"+scope.StoreId+":"+request.InvoiceOperation)))await gate.ExecuteNonQueryAsync(ct);
 // Matches on either key. A retry of an identical request from the same device returns the stored
 // receipt unchanged, while a different request for a paid invoice, or a reused operation id, is
 // rejected.
 InvoicePaymentReceipt? existing;await using(var gate=Command(db,"SELECT receipt_json FROM jallavan.invoice_bank_receipts WHERE tenant_id=@t AND store_id=@s AND (invoice_operation=@i OR operation_id=@o)",("t",scope.TenantId),("s",scope.StoreId),("i",request.InvoiceOperation),("o",request.OperationId)))
 existing=await gate.ExecuteScalarAsync(ct) is string old?JsonSerializer.Deserialize<InvoicePaymentReceipt>(old):null;if(existing is not null){if(existing.Request!=request||existing.DeviceId!=scope.DeviceId)throw new InvalidOperationException("INVOICE_ALREADY_PAID_OR_OPERATION_REUSED");}else{
 // The journal is re-read under the lock because the document may have changed since the earlier
 // check. Only READY invoices can be paid.
 doc=journal.Get(scope.StoreId,request.InvoiceOperation)??throw new KeyNotFoundException("INVOICE_NOT_FOUND");if(doc.State!="READY")throw new InvalidOperationException("INVOICE_PAYMENT_CONFLICT");var accepted=await db.OfflineSaleAcceptances.SingleOrDefaultAsync(x=>x.StoreId==scope.StoreId&&x.SaleId==doc.SourceSaleId,ct)??throw new InvalidOperationException("INVOICE_ACCEPTED_SALE_REQUIRED");var package=OfflineCashSaleContract.Parse(accepted.PackageJson);
 // The accepted sale package must describe the same transfer, the same invoice operation and the
 // same final total.
 if(package.PaymentMethod!="TRANSFER"||package.InvoiceOperationId!=doc.OperationId||package.FinalPayableTotal!=doc.Total)throw new InvalidOperationException("INVOICE_PAYMENT_CONFLICT");
 // A direct payment must be a completed TRANSFER for the same amount. If there is none, only an
 // exchange whose return settlement is a TRANSFER of that amount qualifies.
 var payment=await db.Payments.SingleOrDefaultAsync(x=>x.SaleId==accepted.SaleId,ct);if(payment is not null){if(payment.Method!=PaymentMethod.TRANSFER||payment.SettlementAmount!=request.Amount||payment.Status!=PaymentStatus.COMPLETED)throw new InvalidOperationException("INVOICE_PAYMENT_CONFLICT");}
 else{var exchange=package.IsExchange&&await db.ReturnSettlements.AnyAsync(x=>x.Id==package.PaymentId&&x.Method==PaymentMethod.TRANSFER&&x.Amount==request.Amount,ct);if(!exchange)throw new InvalidOperationException("INVOICE_PAYMENT_NOT_FOUND");}
 // The primary key and the unique key turn a concurrent duplicate into SQL state 23505, which is
 // reported the same way as a detected reuse.
 existing=new(request,scope.DeviceId,now);await using(var gate=Command(db,"INSERT INTO jallavan.invoice_bank_receipts(tenant_id,store_id,invoice_operation,operation_id,sale_id,device_id,receipt_json) VALUES(@t,@s,@i,@o,@sale,@d,@j)",("t",scope.TenantId),("s",scope.StoreId),("i",request.InvoiceOperation),("o",request.OperationId),("sale",accepted.SaleId),("d",scope.DeviceId),("j",JsonSerializer.Serialize(existing)))){try{await gate.ExecuteNonQueryAsync(ct);}catch(Npgsql.PostgresException ex) when(ex.SqlState=="23505"){throw new InvalidOperationException("INVOICE_ALREADY_PAID_OR_OPERATION_REUSED");}await db.SaveChangesAsync(ct);}}
 // The journal is updated only after the commit. If the process stops before MarkMirrored, the row
 // stays journal_mirrored=false and ReplayAsync imports it later, so ImportCommittedBankReceipt
 // may see the same receipt twice.
 await tx.CommitAsync(ct);journal.ImportCommittedBankReceipt(scope.StoreId,existing);await MarkMirrored(scope,request.InvoiceOperation,ct);return existing;}finally{await tx.DisposeAsync();}
 }
 /// <summary>
 /// Does nothing outside LIVE mode. Each call handles at most 100 unmirrored receipts for the
 /// store, in invoice order, without a transaction.
 /// </summary>
 public async Task ReplayAsync(DeviceScope scope,InvoiceTestStore journal,CancellationToken ct)
 {if(journal.Mode!="LIVE")return;await using var db=factory.Create(scope.TenantId);await db.Database.OpenConnectionAsync(ct);
 var receipts=new List<InvoicePaymentReceipt>();await using(var cmd=Command(db,"SELECT receipt_json FROM jallavan.invoice_bank_receipts WHERE tenant_id=@t AND store_id=@s AND journal_mirrored=false ORDER BY invoice_operation LIMIT 100",("t",scope.TenantId),("s",scope.StoreId)))await using(var reader=await cmd.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))receipts.Add(JsonSerializer.Deserialize<InvoicePaymentReceipt>(reader.GetString(0))!);
 foreach(var r in receipts){journal.ImportCommittedBankReceipt(scope.StoreId,r);await MarkMirrored(scope,r.Request.InvoiceOperation,ct);} }
 /// <summary>
 /// Each call handles at most one receipt in three phases: claim it in a short transaction, call
 /// the provider with no transaction open, then write the outcome on a fresh context.
 /// </summary>
 public async Task SyncOneProviderReceiptAsync(DeviceScope scope,InvoiceTestStore journal,SzamlaTestInvoiceProvider provider,CancellationToken ct)
 {if(journal.Mode!="LIVE")return;InvoicePaymentReceipt? r=null;await using var db=factory.Create(scope.TenantId);await using var tx=await db.Database.BeginTransactionAsync(ct);Guid invoice=default;string state="";
 // SKIP LOCKED lets parallel workers pick different rows. A SENDING row whose 2-minute lease has
 // passed becomes eligible again.
 await using(var cmd=Command(db,
"SELECT invoice_operation,receipt_json,provider_state FROM jallavan.invoice_bank_receipts WHERE tenant_id=@t AND store_id=@s AND provider_state IN ('PENDING','SENDING','UNKNOWN','REVIEW') AND provider_next_at<=now() ORDER BY invoice_operation LIMIT 1 FOR UPDATE SKIP LOCKED",
("t",scope.TenantId),("s",scope.StoreId)))await using(var reader=await cmd.ExecuteReaderAsync(ct)){if(!await reader.ReadAsync(ct)){await reader.DisposeAsync();await tx.CommitAsync(ct);return;}
invoice=reader.GetGuid(0);r=JsonSerializer.Deserialize<InvoicePaymentReceipt>(reader.GetString(1));state=reader.GetString(2);}
// Marks the row as in flight and pushes provider_next_at out, so other workers skip it until the
// lease ends.
await using(var cmd=Command(db,"UPDATE jallavan.invoice_bank_receipts SET provider_state='SENDING',provider_next_at=now()+interval '2 minutes' WHERE tenant_id=@t AND store_id=@s AND invoice_operation=@i",
("t",scope.TenantId),("s",scope.StoreId),("i",invoice)))await cmd.ExecuteNonQueryAsync(ct);await tx.CommitAsync(ct);

 // Anything not proven SYNCED ends as UNKNOWN, unless the catch below keeps it PENDING.
 string next="UNKNOWN";string? error=null;var call=false;
 try{var doc=journal.Get(scope.StoreId,invoice)??throw new InvalidOperationException("INVOICE_NOT_FOUND");var current=await provider.ReadPaymentsAsync(doc.InvoiceNumber,ct);
 // The note tag links a provider credit to this operation. A gross total that differs from the
 // receipt amount is treated as an error and not resolved here.
 var tag="JALLAVAN-BANK-"+r!.Request.OperationId.ToString("N");if(current.Gross!=r!.Request.Amount)throw new InvalidOperationException("INVOICE_PROVIDER_TOTAL_MISMATCH");
 var jallavan=current.Credits.Where(x=>x.Note==tag).ToArray();
 // SYNCED means either exactly one tagged credit matching the amount and date, or no tagged credit
 // but untagged credits summing to the amount. Any other credits go to REVIEW. A new credit is
 // posted only from PENDING, so a row left SENDING or UNKNOWN is never posted twice.
 if(jallavan.Length==1&&jallavan[0].Amount==r.Request.Amount&&jallavan[0].PaidOn==r.Request.PaidOn||jallavan.Length==0&&current.Credits.Sum(x=>x.Amount)==r.Request.Amount){next="SYNCED";}
 else if(current.Credits.Length>0){next="REVIEW";error="INVOICE_PROVIDER_CREDITS_REQUIRE_REVIEW";}
 else if(state=="PENDING"){call=true;await provider.RecordBankCreditAsync(doc.InvoiceNumber,r.Request.PaidOn,r.Request.Amount,r.Request.OperationId,ct);current=await provider.ReadPaymentsAsync(doc.InvoiceNumber,ct);if(current.Credits.Count(x=>x.Note==tag&&x.Amount==r.Request.Amount&&x.PaidOn==r.Request.PaidOn)==1)next="SYNCED";}
 }catch(Exception ex){if(state=="PENDING"&&!call)next="PENDING";error=ex is InvalidOperationException&&ex.Message.StartsWith("INVOICE_",StringComparison.Ordinal)?ex.Message:"INVOICE_PROVIDER_CREDIT_RESPONSE_UNKNOWN";}
 // CancellationToken.None makes sure an outcome is still recorded after a provider call even if
 // the caller cancels. Retry delays are 1 hour for REVIEW, 5 minutes for UNKNOWN and 1 minute
 // otherwise. Rows already SYNCED are left unchanged.
 await using var after=factory.Create(scope.TenantId);await after.Database.OpenConnectionAsync(CancellationToken.None);await using(var cmd=Command(after,"UPDATE jallavan.invoice_bank_receipts SET provider_state=@state,provider_error=@error,provider_next_at=now()+CASE WHEN @state='REVIEW' THEN interval '1 hour' WHEN @state='UNKNOWN' THEN interval '5 minutes' ELSE interval '1 minute' END WHERE tenant_id=@t AND store_id=@s AND invoice_operation=@i AND provider_state<>'SYNCED'",
("state",next),("error",(object?)error??DBNull.Value),("t",scope.TenantId),("s",scope.StoreId),("i",invoice)))await cmd.ExecuteNonQueryAsync(CancellationToken.None);
}
 /// <summary>
 /// Loads the non-SYNCED states for the store once and sets ProviderState on every receivable that
 /// has a payment.
 /// </summary>
 public async Task<InvoiceReceivable[]> AnnotateProviderStateAsync(DeviceScope scope,InvoiceReceivable[] rows,CancellationToken ct)
 {await using var db=factory.Create(scope.TenantId);await db.Database.OpenConnectionAsync(ct);var states=new Dictionary<Guid,string>();await using(var cmd=Command(db,"SELECT invoice_operation,provider_state FROM jallavan.invoice_bank_receipts WHERE tenant_id=@t AND store_id=@s AND provider_state<>'SYNCED'",("t",scope.TenantId),("s",scope.StoreId)))await using(var reader=await cmd.ExecuteReaderAsync(ct))while(await reader.ReadAsync(ct))states[reader.GetGuid(0)]=reader.GetString(1);
 // A payment with no non-synced row is reported as SYNCED, and that includes payments with no
 // receipt row at all. Rows without a payment pass through unchanged.
 return rows.Select(x=>x.Payment is null?x:x with{Payment=x.Payment with{ProviderState=states.GetValueOrDefault(x.InvoiceOperation,"SYNCED")}}).ToArray();}
 /// <summary>
 /// Runs on its own context after the confirming transaction has committed. Setting the flag again
 /// has no further effect.
 /// </summary>
 async Task MarkMirrored(DeviceScope scope,Guid invoice,CancellationToken ct)
 {await using var db=factory.Create(scope.TenantId);await db.Database.OpenConnectionAsync(ct);await using var cmd=Command(db,"UPDATE jallavan.invoice_bank_receipts SET journal_mirrored=true WHERE tenant_id=@t AND store_id=@s AND invoice_operation=@i",("t",scope.TenantId),("s",scope.StoreId),("i",invoice));await cmd.ExecuteNonQueryAsync(ct);}
}
