/*
 * Records a sale's invoice intent in an outbox table inside the sale's own transaction, then
 * issues invoices from that table in the background. EnqueueAsync writes one row per operation or
 * sale. DispatchOneAsync claims the oldest due row and rebuilds the invoice source from the
 * accepted sale package. It then creates or reconciles the invoice through the service and
 * journal, and writes back the resulting state. Rows leave the queue only when marked COMPLETE;
 * any other state is retried once its two-minute delay passes.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class LiveInvoiceIssuanceOutbox
{
    ITenantDbContextFactory factory; public LiveInvoiceIssuanceOutbox(ITenantDbContextFactory factory)=>this.factory=factory;
    /// <summary>
    /// Builds a raw ADO.NET command on the context's connection and attaches EF's current
    /// transaction when there is one, so the SQL commits or rolls back with the surrounding work.
    /// </summary>
    static DbCommand Command(FoundationDbContext db,string sql,params (string,object)[] values)
    {var c=db.Database.GetDbConnection().CreateCommand();c.Transaction=db.Database.CurrentTransaction?.GetDbTransaction();c.CommandText=sql;foreach(var(n,v)in values){var p=c.CreateParameter();p.ParameterName=n;p.Value=v;c.Parameters.Add(p);}return c;}
    /// <summary>
    /// Sales without an invoice intent are skipped, so only invoiced sales ever reach the outbox.
    /// </summary>
    public static async Task EnqueueAsync(FoundationDbContext db,DeviceScope scope,OfflineCashSaleContract sale,DateTimeOffset now,CancellationToken ct)
    {var intent=sale.InvoiceIntent;if(intent is null)return;
        // Requiring an open transaction ties the outbox row to the sale. Either both are stored or
        // neither is.
        if(db.Database.CurrentTransaction is null)throw new InvalidOperationException("INVOICE_OUTBOX_REQUIRES_SALE_TRANSACTION");var json=JsonSerializer.Serialize(intent);
    // Matching on either the operation id or the sale id finds a prior row under both keys. If its
    // stored JSON equals the new JSON, a repeated push is a no-op.
    await using(var old=Command(db,"SELECT request_json FROM jallavan.invoice_issuance_outbox WHERE tenant_id=@t AND store_id=@s AND (invoice_operation=@i OR sale_id=@sale)",("t",scope.TenantId),("s",scope.StoreId),("i",intent.OperationId),("sale",sale.SaleId)))if(await old.ExecuteScalarAsync(ct)is string existing){
    // A different payload under the same operation or sale is rejected rather than overwritten.
    if(existing!=json)throw new InvalidOperationException("INVOICE_OUTBOX_OPERATION_REUSED");return;}
    await using var insert=Command(db,"INSERT INTO jallavan.invoice_issuance_outbox(tenant_id,store_id,terminal_id,device_id,credential_id,invoice_operation,sale_id,request_json,created_at) VALUES(@t,@s,@terminal,@device,@credential,@i,@sale,@j,@at)",("t",scope.TenantId),("s",scope.StoreId),("terminal",scope.TerminalId),("device",scope.DeviceId),("credential",scope.CredentialId),("i",intent.OperationId),("sale",sale.SaleId),("j",json),("at",now));await insert.ExecuteNonQueryAsync(ct);}
    /// <summary>The invoice source of a PAYMENT request: the sale as the device's terminal pushed it and the central accepted it.</summary>
    public static async Task<InvoicePreviewSource> PaymentSourceAsync(FoundationDbContext db,DeviceScope scope,InvoiceTestRequest request,CancellationToken ct)
    {var sale=await db.OfflineSaleAcceptances.SingleOrDefaultAsync(x=>x.StoreId==scope.StoreId&&x.TerminalId==scope.TerminalId&&x.SaleId==request.SourceSaleId,ct)?? throw new InvalidOperationException("INVOICE_ACCEPTED_SALE_REQUIRED");
        // The invoice is built from the package as the central stored it, not from anything the
        // device sends later.
        return PaymentInvoiceSource.FromAcceptedPackage(OfflineCashSaleContract.Parse(sale.PackageJson),scope,request);}
    public async Task<bool> DispatchOneAsync(Guid tenant,InvoiceTestStore journal,InvoiceTestService service,DateTimeOffset now,CancellationToken ct)
    {
        if(journal.Mode!="LIVE")throw new InvalidOperationException("INVOICE_MODE_MISMATCH");
        DeviceScope scope;InvoiceTestRequest request;
        await using(var db=factory.Create(tenant)){
            await using(var tx=await db.Database.BeginTransactionAsync(ct)){
                // SKIP LOCKED lets concurrent dispatchers take different rows, oldest first.
                // Returning false means nothing is due now.
                await using(var row=Command(db,"SELECT store_id,terminal_id,device_id,credential_id,request_json FROM jallavan.invoice_issuance_outbox WHERE tenant_id=@t AND state<>'COMPLETE' AND next_attempt_at<=now() ORDER BY created_at LIMIT 1 FOR UPDATE SKIP LOCKED",(("t",tenant))))await using(var reader=await row.ExecuteReaderAsync(ct))
                {if(!await reader.ReadAsync(ct))return false;scope=new DeviceScope(tenant,reader.GetGuid(0),reader.GetGuid(1),reader.GetGuid(2),reader.GetGuid(3));request=JsonSerializer.Deserialize<InvoiceTestRequest>(reader.GetString(4))??throw new InvalidOperationException("INVOICE_OUTBOX_INVALID");}
                // Claiming pushes next_attempt_at two minutes ahead, and the commit releases the
                // row lock before the slow issuance call. If the process dies mid-call, the row
                // becomes due again after that delay.
                await using(var claim=Command(db,"UPDATE jallavan.invoice_issuance_outbox SET state='PROCESSING',next_attempt_at=now()+interval '2 minutes' WHERE tenant_id=@t AND store_id=@s AND invoice_operation=@i",("t",tenant),("s",scope.StoreId),("i",request.OperationId))){await claim.ExecuteNonQueryAsync(ct);}await tx.CommitAsync(ct);}}
        // REVIEW and the error stand if anything below throws.
        string state="REVIEW";string? error=null;
        try{await using var db=factory.Create(tenant);
            var source=await PaymentSourceAsync(db,scope,request,ct);
            var current=journal.Get(scope.StoreId,request.OperationId);
            // With no journal entry the invoice is created. In-doubt states (SENDING, UNKNOWN,
            // CANCEL_UNKNOWN) are reconciled, and any other existing result is reused as is.
            var result=current is null?await service.CreateAsync(scope,request,()=>Task.FromResult(request.BuyerSnapshot),now,ct,()=>Task.FromResult(source)):current.State is "SENDING"or"UNKNOWN"or"CANCEL_UNKNOWN"?await service.ReconcileAsync(scope,request.OperationId,now,ct):current;
            // Only READY and CANCELLED end the row; every other state keeps it in the retry loop.
            state=result.State is "READY"or"CANCELLED"?"COMPLETE":result.State;error=result.Error;
        }catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
        catch(Exception ex){error=ex is InvalidOperationException or ArgumentException&&ex.Message.StartsWith("INVOICE_",StringComparison.Ordinal)?ex.Message:"INVOICE_OUTBOX_CHECK_REQUIRED_"+ex.GetType().Name;}
        // The connection is opened explicitly because Command uses it directly. This write runs
        // outside any transaction.
        await using(var db=factory.Create(tenant)){await db.Database.OpenConnectionAsync(ct);await using(var update=Command(db,"UPDATE jallavan.invoice_issuance_outbox SET state=@state,error=@error,next_attempt_at=now()+interval '2 minutes' WHERE tenant_id=@t AND store_id=@s AND invoice_operation=@i",("state",state),("error",(object?)error??DBNull.Value),("t",tenant),("s",scope.StoreId),("i",request.OperationId)))await update.ExecuteNonQueryAsync(ct);}
        // True means a row was handled, so a caller can keep calling until it gets false.
        return true;
    }
}
