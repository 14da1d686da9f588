/*
 * Issues, retries, cancels and reconciles invoices through a provider, recording each operation's
 * progress in InvoiceTestStore under the store id and operation id. CreateAsync checks the request
 * against the service mode and returns any record already saved for the same fingerprint.
 * Otherwise it records a SENDING document with Begin, and Issue moves that document to READY,
 * REJECTED or UNKNOWN. Every state change passes the states it expects to Change, and when Change
 * returns false the caller returns the stored record instead. Retries and reconcile first call
 * FindAsync with the deterministic external id, so an invoice the provider already holds is
 * adopted rather than issued again.
 */
using Jallavan.Application;
namespace Jallavan.Infrastructure;
public sealed class InvoiceTestService
{
 private readonly InvoiceTestStore store;
 private readonly ITestInvoiceProvider provider;
 private readonly string mode;
 /// <summary>
 /// Defaults to TEST_ONLY mode.
 /// </summary>
 public InvoiceTestService(InvoiceTestStore store,ITestInvoiceProvider provider):this(store,provider,"TEST_ONLY"){}
 /// <summary>
 /// The mode must be TEST_ONLY or LIVE and equal store.Mode, so a service and its store never
 /// disagree about which invoices they handle.
 /// </summary>
 public InvoiceTestService(InvoiceTestStore store,ITestInvoiceProvider provider,string mode)
 {if(mode is not ("TEST_ONLY" or "LIVE")||store.Mode!=mode)throw new ArgumentException("INVOICE_MODE_MISMATCH");this.store=store;this.provider=provider;this.mode=mode;}
 /// <summary>
 /// The external id is derived from the operation id, so a retry or reconcile asks the provider
 /// about the same invoice. For example, LIVE mode gives JALLAVAN-LIVE- plus 32 hex digits, and a
 /// cancellation adds -S so it never collides with the invoice id.
 /// </summary>
 private string External(Guid op,bool cancellation=false)=>(mode=="LIVE"?"JALLAVAN-LIVE-":"JALLAVAN-TEST-")+op.ToString("N")+(cancellation?"-S":"");
 public async Task<InvoiceTestDocument> CreateAsync(DeviceScope scope,InvoiceTestRequest request,Func<Task<PosCustomer>> customer,DateTimeOffset now,CancellationToken ct,Func<Task<InvoicePreviewSource>>? paymentSource=null)
 {InvoiceDelivery.Validate(request,null);
  // LIVE accepts only a live PAYMENT for a real sale, with a buyer snapshot, no trial source, no
  // buyer save and a non-negative customer version.
  if(mode=="LIVE"&&(request.IssuanceMode!="LIVE"||request.Scenario!="PAYMENT"||request.SourceSaleId is null||request.SourceSaleId==Guid.Empty||request.TrialSource!=null||request.SaveBuyer||request.BuyerSnapshot is null||request.CustomerVersion<0))throw new ArgumentException("INVOICE_LIVE_ACCEPTED_SALE_REQUIRED");
  // TEST_ONLY requests must leave IssuanceMode unset.
  if(mode=="TEST_ONLY"&&request.IssuanceMode!=null)throw new InvalidOperationException("INVOICE_MODE_MISMATCH");
  // Outside LIVE, a customer version below 1 is allowed only for TRIAL_CART with a snapshot.
  // SourceSaleId may appear only on PAYMENT and is never Guid.Empty.
  if(request.OperationId==Guid.Empty||request.CustomerId==Guid.Empty||(request.CustomerVersion<1&&mode!="LIVE"&&(request.Scenario!="TRIAL_CART"||request.BuyerSnapshot is null))||((request.Scenario!="PAYMENT"&&request.SourceSaleId is not null)||request.SourceSaleId==Guid.Empty))throw new ArgumentException("INVOICE_TEST_INVALID_REQUEST");
   // Outside LIVE, a trial source or buyer snapshot belongs only to TRIAL_CART.
   if(mode!="LIVE"&&request.Scenario!="TRIAL_CART"&&(request.TrialSource!=null||request.BuyerSnapshot!=null))throw new ArgumentException("INVOICE_TEST_INVALID_REQUEST");
   if(request.Scenario=="TRIAL_CART")TrialInvoiceRequest.Validate(request);
  // Idempotency: a repeat with the same fingerprint gets the saved record without contacting the
  // provider.
  var fingerprint=InvoiceTestStore.Fingerprint(request);var existing=store.Get(scope.StoreId,request.OperationId,fingerprint);if(existing!=null)return existing;
  // Trial and LIVE requests use the snapshot and other requests load the customer, whose id and
  // version must match the request. Delivery is checked again now that the profile is known.
  var profile=(request.Scenario=="TRIAL_CART"||mode=="LIVE")&&request.BuyerSnapshot is{} snap?snap:await customer();if(profile.Id!=request.CustomerId||profile.Version!=request.CustomerVersion)throw new InvalidOperationException("INVOICE_TEST_CUSTOMER_CHANGED");profile.Validate();if(mode=="LIVE"&&request.BuyerSnapshot!.Normalize()!=profile.Normalize())throw new InvalidOperationException("INVOICE_LIVE_CUSTOMER_CHANGED");InvoiceDelivery.Validate(request,profile);
  // The Hungarian date can differ from the UTC date: 23:30 UTC on a summer day is 01:30 the next
  // day in Budapest.
  var hungary=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(now,"Europe/Budapest");
  var localToday=DateOnly.FromDateTime(hungary.DateTime);
  // PAYMENT needs the paymentSource callback and throws without it. TRIAL_CART takes the preview
  // from validation, and other scenarios are built for the local date.
  InvoicePreviewSource preview=request.Scenario=="PAYMENT"?await(paymentSource??throw new InvalidOperationException("INVOICE_TEST_SALE_REQUIRED"))():request.Scenario=="TRIAL_CART"?TrialInvoiceRequest.Validate(request):InvoiceTestScenarios.Build(request.OperationId,request.Scenario,request.Payment,localToday);
   // The loaded sale must match the request's sale id, payment and due date.
   if(request.Scenario=="PAYMENT"&&(request.SourceSaleId is not{} saleId||preview.SaleId!=saleId||preview.Payment!=request.Payment||preview.DueOn!=request.DueOn))throw new InvalidOperationException("INVOICE_TEST_SALE_SCOPE_MISMATCH");
    // A new record starts in SENDING on attempt 1, carrying the preview total and rounding.
    var document=new InvoiceTestDocument(request.OperationId,profile,request.Scenario,request.Payment,"SENDING",preview.Total,null,null,now,null,1,request.SourceSaleId,preview.Rounding){Delivery=request.Delivery,DueOn=request.DueOn};
  // If Begin refuses, the record saved for this fingerprint is returned. If none exists, the
  // operation id clashes with a different request.
  if(!store.Begin(scope.StoreId,scope.DeviceId,fingerprint,document))return store.Get(scope.StoreId,request.OperationId,fingerprint)??throw new InvalidOperationException("INVOICE_TEST_SCOPE_CONFLICT");
  return await Issue(scope,document,preview,ct);
 }
 /// <summary>
 /// Retries only non-PAYMENT, non-TRIAL_CART records rejected with provider error 8 and below 2
 /// attempts, and returns any other record unchanged. It looks the invoice up at the provider first
 /// and adopts it as READY without a total check. Otherwise it claims the record as SENDING with
 /// one more attempt and rebuilds the scenario for today's Budapest date.
 /// </summary>
 public async Task<InvoiceTestDocument> RetryPermissionRejectionAsync(DeviceScope scope,Guid operation,DateTimeOffset now,CancellationToken ct)
 {var doc=store.Get(scope.StoreId,operation)??throw new KeyNotFoundException();if(doc.Scenario is "PAYMENT" or "TRIAL_CART"||doc.State!="REJECTED"||doc.Error!="INVOICE_PROVIDER_ERROR_8"||doc.Attempts>=2)return doc;var found=await provider.FindAsync(External(operation),ct);if(found is not null){Validate(found);store.Change(scope.StoreId,doc with{State="READY",InvoiceNumber=found.Number,Error=null},new[]{"REJECTED"},found.Pdf,false);return store.Get(scope.StoreId,operation)!;}var advanced=doc with{State="SENDING",Error=null,Attempts=doc.Attempts+1};if(!store.Change(scope.StoreId,advanced,new[]{"REJECTED"},null,false))return store.Get(scope.StoreId,operation)!;var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(now,"Europe/Budapest").DateTime);return await Issue(scope,advanced,InvoiceTestScenarios.Build(operation,doc.Scenario,doc.Payment,today),ct);}
 /// <summary>
 /// LIVE only: retries a rejected PAYMENT with any provider error code, up to 10 attempts. The
 /// accepted sale must still match the stored sale id, payment, total, due date and rounding, and
 /// an invoice found at the provider is checked against the expected gross.
 /// </summary>
 public async Task<InvoiceTestDocument> RetryRejectedLiveAsync(DeviceScope scope,Guid operation,DateTimeOffset now,Func<InvoiceTestDocument,Task<InvoicePreviewSource>> acceptedSource,CancellationToken ct)
 {if(mode!="LIVE")throw new InvalidOperationException("INVOICE_MODE_MISMATCH");var doc=store.Get(scope.StoreId,operation)??throw new KeyNotFoundException("INVOICE_NOT_FOUND");if(doc.State!="REJECTED"||doc.Scenario!="PAYMENT"||doc.Error?.StartsWith("INVOICE_PROVIDER_ERROR_",StringComparison.Ordinal)!=true||doc.Attempts>=10)return doc;var source=await acceptedSource(doc);if(source.SaleId!=doc.SourceSaleId||source.Payment!=doc.Payment||source.Total!=doc.Total||source.DueOn!=doc.DueOn||source.Rounding!=doc.Rounding)throw new InvalidOperationException("INVOICE_RETRY_SOURCE_CHANGED");var found=await provider.FindAsync(External(operation),ct);if(found is not null){Validate(found,doc.Total-doc.Rounding);store.Change(scope.StoreId,doc with{State="READY",InvoiceNumber=found.Number,Error=null},new[]{"REJECTED"},found.Pdf,false);return store.Get(scope.StoreId,operation)!;}
 // Resetting CreatedAtUtc restarts the two-minute SENDING window that ReconcileAsync measures.
 var advanced=doc with{State="SENDING",Error=null,Attempts=doc.Attempts+1,CreatedAtUtc=now};if(!store.Change(scope.StoreId,advanced,new[]{"REJECTED"},null,false))return store.Get(scope.StoreId,operation)!;
 return await Issue(scope,advanced,source,ct);}
  /// <summary>
  /// The expected gross is Total minus Rounding, so Total 1000 with Rounding 3 expects 997. A null
  /// provider gross skips the check. Only known provider rejections become REJECTED. Every other
  /// failure, including a total mismatch, becomes UNKNOWN, because the invoice may exist.
  /// </summary>
  private async Task<InvoiceTestDocument> Issue(DeviceScope scope,InvoiceTestDocument doc,InvoicePreviewSource source,CancellationToken ct)
  {try{var issued=await provider.CreateAsync(source,doc.Customer,External(doc.OperationId),doc.Delivery=="EMAIL",ct);Validate(issued,doc.Total-doc.Rounding);store.Change(scope.StoreId,doc with{State="READY",InvoiceNumber=issued.Number},new[]{"SENDING"},issued.Pdf,false);}catch(Exception error){store.Change(scope.StoreId,doc with{State=KnownRejection(error)?"REJECTED":"UNKNOWN",Error=Safe(error)},new[]{"SENDING"},null,false);}return store.Get(scope.StoreId,doc.OperationId)!;}
 /// <summary>
 /// Cancels only READY records, claiming them as CANCELLING first and using the -S external id. A
 /// known rejection returns the record to READY, and any other failure leaves CANCEL_UNKNOWN.
 /// </summary>
 public async Task<InvoiceTestDocument> CancelAsync(DeviceScope scope,Guid operation,CancellationToken ct)
 {var doc=store.Get(scope.StoreId,operation)??throw new KeyNotFoundException();if(doc.State!="READY")return doc;if(!store.Change(scope.StoreId,doc with{State="CANCELLING",Error=null},new[]{"READY"},null,false))return store.Get(scope.StoreId,operation)!;try{var issued=await provider.CancelAsync(doc.InvoiceNumber,External(operation,true),ct);Validate(issued);store.Change(scope.StoreId,doc with{State="CANCELLED",CancellationNumber=issued.Number,Error=null},new[]{"CANCELLING"},issued.Pdf,true);}catch(Exception error){store.Change(scope.StoreId,doc with{State=KnownRejection(error)?"READY":"CANCEL_UNKNOWN",Error=Safe(error)},new[]{"CANCELLING"},null,false);}return store.Get(scope.StoreId,operation)!;}
 /// <summary>
 /// Acts on UNKNOWN, CANCEL_UNKNOWN, or SENDING older than two minutes: SENDING created at 10:00
 /// and checked at 10:01:30 is returned untouched. If the provider has no match, the state stays as
 /// it was. The cancellation lookup skips the total check.
 /// </summary>
 public async Task<InvoiceTestDocument> ReconcileAsync(DeviceScope scope,Guid operation,DateTimeOffset now,CancellationToken ct)
 {var doc=store.Get(scope.StoreId,operation)??throw new KeyNotFoundException();var cancellation=doc.State=="CANCEL_UNKNOWN";if(doc.State is "UNKNOWN" or "CANCEL_UNKNOWN"||(doc.State=="SENDING"&&now-doc.CreatedAtUtc>TimeSpan.FromMinutes(2))){var found=await provider.FindAsync(External(operation,cancellation),ct);if(found is not null){Validate(found,cancellation?null:doc.Total-doc.Rounding);store.Change(scope.StoreId,cancellation?doc with{State="CANCELLED",CancellationNumber=found.Number,Error=null}:doc with{State="READY",InvoiceNumber=found.Number,Error=null},new[]{doc.State},found.Pdf,cancellation);}
  return store.Get(scope.StoreId,operation)!;}
  // All other states are returned as stored.
  return doc;}
 /// <summary>
 /// Requires a non-blank number and a PDF of at most 20,000,000 bytes that starts with the %PDF-
 /// header. The gross comparison runs only when both values are present.
 /// </summary>
 static void Validate(TestInvoiceProviderDocument doc,decimal? expectedGross=null)
 {if(string.IsNullOrWhiteSpace(doc.Number)||doc.Pdf.Length>20000000||!doc.Pdf.AsSpan().StartsWith("%PDF-"u8))throw new InvalidOperationException("INVOICE_TEST_PROVIDER_DOCUMENT_INVALID");if(expectedGross is{} gross&&doc.GrossTotal is{} returned&&gross!=returned)throw new InvalidOperationException("INVOICE_TEST_PROVIDER_TOTAL_MISMATCH");}
  /// <summary>
  /// Only InvalidOperationException messages with the INVOICE_PROVIDER_ERROR_ prefix count as
  /// definite rejections.
  /// </summary>
  static bool KnownRejection(Exception error)=>error is InvalidOperationException&&error.Message.StartsWith("INVOICE_PROVIDER_ERROR_",StringComparison.Ordinal);
  /// <summary>
  /// Keeps only INVOICE_-prefixed InvalidOperationException messages. Everything else is stored as
  /// a fixed code that says to check before retrying.
  /// </summary>
  static string Safe(Exception error)=>error is InvalidOperationException&&error.Message.StartsWith("INVOICE_",StringComparison.Ordinal)?error.Message:"INVOICE_TEST_RESPONSE_UNKNOWN_CHECK_BEFORE_RETRY";
}
