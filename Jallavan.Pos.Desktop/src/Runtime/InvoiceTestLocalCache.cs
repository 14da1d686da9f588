/*
 * Keeps a per-root SQLite store of invoice-test config, requests, server documents, receivables
 * and verified PDF files, with each record held as JSON keyed by an id. Each member opens its own
 * connection, so calls share state only through the database file. A payment goes through
 * PreparePayment (AWAITING_SALE) and then AttachPayment (QUEUED), while other scenarios enter
 * QUEUED through Queue. Merge folds server documents back into request states, and Result builds
 * the pending, auto-print and PDF views.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed class InvoiceTestLocalCache
{
 public string Root{get;}public string Mode{get;}string Database=>Path.Combine(Root,"invoice-tests.db");
 public InvoiceTestLocalCache(string root):this(root,"TEST_ONLY"){}
 /// <summary>
 /// The mode is fixed here, and later checks reject config, requests and PDFs of any other mode.
 /// Every table except print_claims is created now.
 /// </summary>
 public InvoiceTestLocalCache(string root,string mode){if(mode is not("TEST_ONLY"or"LIVE"))throw new ArgumentException("INVOICE_MODE_INVALID");Mode=mode;Root=root;Directory.CreateDirectory(root);using var c=Open();using var m=c.CreateCommand();m.CommandText="PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS settings(id INTEGER PRIMARY KEY,json TEXT NOT NULL); CREATE TABLE IF NOT EXISTS documents(id TEXT PRIMARY KEY,json TEXT NOT NULL); CREATE TABLE IF NOT EXISTS requests(id TEXT PRIMARY KEY,json TEXT NOT NULL); CREATE TABLE IF NOT EXISTS pdfs(id TEXT PRIMARY KEY,json TEXT NOT NULL,path TEXT NOT NULL);";m.ExecuteNonQuery();}
 SqliteConnection Open(){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Database,DefaultTimeout=5}.ToString());c.Open();return c;}
 /// <summary>
 /// Upsert by id: a repeated id replaces the JSON but keeps the row and its rowid.
 /// </summary>
 void Put(string table,string id,object value){using var c=Open();using var q=c.CreateCommand();q.CommandText="INSERT INTO "+table+"(id,json) VALUES($id,$json) ON CONFLICT(id) DO UPDATE SET json=$json";q.Parameters.AddWithValue("$id",id);q.Parameters.AddWithValue("$json",System.Text.Json.JsonSerializer.Serialize(value));q.ExecuteNonQuery();}
 /// <summary>
 /// Rows come back newest first by rowid, so the order reflects first insertion, not last update.
 /// </summary>
 T[] All<T>(string table){using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT json FROM "+table+" ORDER BY rowid DESC";using var r=q.ExecuteReader();var v=new List<T>();while(r.Read())v.Add(System.Text.Json.JsonSerializer.Deserialize<T>(r.GetString(0))!);return v.ToArray();}
 /// <summary>
 /// A missing row 1 yields a disabled config in this cache's mode.
 /// </summary>
 public InvoiceTestConfig Config{get{using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT json FROM settings WHERE id=1";var j=q.ExecuteScalar()as string;return j is null?new(false,Mode):System.Text.Json.JsonSerializer.Deserialize<InvoiceTestConfig>(j)!;}}
 /// <summary>
 /// The text id "1" becomes the integer 1 in the INTEGER PRIMARY KEY column, which is the row
 /// Config reads.
 /// </summary>
 public void SetConfig(InvoiceTestConfig config){if(config.Mode!=Mode)throw new InvalidOperationException("INVOICE_MODE_MISMATCH");Put("settings","1",config);}public InvoiceTestDocument[]Documents=>All<InvoiceTestDocument>("documents");public InvoiceTestLocalRequest[]Requests=>All<InvoiceTestLocalRequest>("requests");
 static void EnsurePrintTable(SqliteConnection c){using var q=c.CreateCommand();q.CommandText="CREATE TABLE IF NOT EXISTS print_claims(id TEXT PRIMARY KEY)";q.ExecuteNonQuery();}
 /// <summary>
 /// Only a READY PAYMENT or TRIAL_CART request delivered by PRINT can be claimed. INSERT OR IGNORE
 /// changes a row only the first time, so one caller per operation gets true, and the operation
 /// then leaves Result's auto-print list.
 /// </summary>
 public bool ClaimPrint(Guid operation)
 { if(!Requests.Any(x=>x.Request.OperationId==operation&&x.Request.Scenario is"PAYMENT"or"TRIAL_CART"&&x.Request.Delivery=="PRINT"&&x.State=="READY"))return false;using var c=Open();EnsurePrintTable(c);using var q=c.CreateCommand();q.CommandText="INSERT OR IGNORE INTO print_claims(id) VALUES($id)";q.Parameters.AddWithValue("$id",operation.ToString());return q.ExecuteNonQuery()==1;}
 bool PrintClaimed(Guid operation){using var c=Open();EnsurePrintTable(c);using var q=c.CreateCommand();q.CommandText="SELECT COUNT(*) FROM print_claims WHERE id=$id";q.Parameters.AddWithValue("$id",operation.ToString());return Convert.ToInt32(q.ExecuteScalar())>0;}
 public void PreparePayment(InvoiceTestRequest request,PosCustomer customer){
 if(!Config.Enabled||Config.Mode!=Mode)throw new InvalidOperationException("INVOICE_TEST_NOT_ENABLED");
 // TRANSFER needs LIVE mode and a due date. The customer version must be at least 1 outside LIVE
 // and at least 0 in LIVE. LIVE also demands IssuanceMode LIVE, no trial source, SaveBuyer false
 // and a buyer snapshot equal to the customer. Resending a request that serializes identically is
 // a no-op, and any difference is rejected as reuse.
 if(request.Scenario!="PAYMENT"||request.SourceSaleId is not null||request.OperationId==Guid.Empty||request.Payment is not("CASH"or"CARD"or"TRANSFER")||request.Payment=="TRANSFER"&&(Mode!="LIVE"||request.DueOn is null)||string.IsNullOrWhiteSpace(request.ReceiptReference)||customer.Id!=request.CustomerId||customer.Version!=request.CustomerVersion||customer.Version<1&&Mode!="LIVE"||customer.Version<0||Mode=="LIVE"&&(request.IssuanceMode!="LIVE"||request.TrialSource is not null||request.SaveBuyer||request.BuyerSnapshot!=customer))throw new InvalidOperationException("INVOICE_TEST_PAYMENT_INTENT_INVALID");customer.Validate();var existing=Requests.SingleOrDefault(x=>x.Request.OperationId==request.OperationId);if(existing!=null){if(System.Text.Json.JsonSerializer.Serialize(existing.Request)!=System.Text.Json.JsonSerializer.Serialize(request))throw new InvalidOperationException("INVOICE_TEST_OPERATION_REUSED");return;}Put("requests",request.OperationId.ToString(),new InvoiceTestLocalRequest(request,customer,"AWAITING_SALE",null,null));}
 /// <summary>
 /// Repeating an identical attach is a no-op. Otherwise the intent must still be AWAITING_SALE and
 /// differ only by the added sale id, and it then becomes QUEUED.
 /// </summary>
 public void AttachPayment(InvoiceTestRequest request){if(request.SourceSaleId is null||request.SourceSaleId==Guid.Empty)throw new InvalidOperationException("INVOICE_TEST_SALE_REQUIRED");var existing=Requests.SingleOrDefault(x=>x.Request.OperationId==request.OperationId)??throw new InvalidOperationException("INVOICE_TEST_INTENT_MISSING");if(existing.Request.SourceSaleId==request.SourceSaleId&&existing.Request==request)return;if(existing.State!="AWAITING_SALE"||existing.Request!=request with{SourceSaleId=null})throw new InvalidOperationException("INVOICE_TEST_OPERATION_REUSED");Put("requests",request.OperationId.ToString(),existing with{Request=request,State="QUEUED"});}
 public void Queue(InvoiceTestRequest request,PosCustomer customer)=>Queue(request,customer,null);
 /// <summary>
 /// LIVE mode always fails here, so live payments must use PreparePayment. Non-trial scenarios are
 /// built for today only to validate them. Duplicate ids follow PreparePayment's
 /// identical-or-reused rule.
 /// </summary>
 public void Queue(InvoiceTestRequest request,PosCustomer customer,string? trialBasketFingerprint){if(!Config.Enabled||Config.Mode!=Mode)throw new InvalidOperationException("INVOICE_TEST_NOT_ENABLED");if(customer.Id!=request.CustomerId||customer.Version!=request.CustomerVersion)throw new InvalidOperationException("INVOICE_TEST_CUSTOMER_CHANGED");if(Mode=="LIVE")throw new InvalidOperationException("INVOICE_LIVE_PREPARE_PAYMENT_REQUIRED");customer.Validate();InvoiceDelivery.Validate(request,customer);if(request.Scenario!="TRIAL_CART")InvoiceTestScenarios.Build(request.OperationId,request.Scenario,request.Payment,DateOnly.FromDateTime(DateTime.Today));else TrialInvoiceRequest.Validate(request);var existing=Requests.FirstOrDefault(x=>x.Request.OperationId==request.OperationId);if(existing!=null){if(System.Text.Json.JsonSerializer.Serialize(existing.Request)!=System.Text.Json.JsonSerializer.Serialize(request))throw new InvalidOperationException("INVOICE_TEST_OPERATION_REUSED");return;}Put("requests",request.OperationId.ToString(),new InvoiceTestLocalRequest(request,customer,"QUEUED",null,trialBasketFingerprint));}
 /// <summary>
 /// Overwrites the stored record from the passed item, discarding any changes made since that item
 /// was read.
 /// </summary>
 public void Error(InvoiceTestLocalRequest item,string state,string code)=>Put("requests",item.Request.OperationId.ToString(),item with{State=state,Error=code});
 /// <summary>
 /// A document with no matching request is stored on its own.
 /// </summary>
 public void Merge(InvoiceTestDocument doc){Put("documents",doc.OperationId.ToString(),doc);var q=Requests.FirstOrDefault(x=>x.Request.OperationId==doc.OperationId);if(q is not null)Put("requests",doc.OperationId.ToString(),q with{State=doc.State,Error=doc.Error});}
 /// <summary>
 /// An accepted PDF matches the mode, has a number, decodes to at most 20,000,000 bytes, starts
 /// with %PDF- and matches the SHA-256 in any hex case. The file is named by the N-format id, plus
 /// -S for cancellations. It is written to a unique temp file, flushed and moved over the target,
 /// and the finally removes any temp left behind. Metadata is stored without the base64 body.
 /// </summary>
 public string SavePdf(Guid operation,InvoiceTestPdf pdf){if(pdf.Mode!=Mode||string.IsNullOrWhiteSpace(pdf.Number))throw new InvalidOperationException("INVOICE_TEST_PDF_INVALID");var b=Convert.FromBase64String(pdf.PdfBase64);if(b.Length>20_000_000||!b.AsSpan().StartsWith("%PDF-"u8)||!Convert.ToHexString(SHA256.HashData(b)).Equals(pdf.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("INVOICE_TEST_PDF_INVALID");var name=operation.ToString("N")+(pdf.Cancellation?"-S":"");var path=Path.Combine(Root,name+".pdf");var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var f=File.Create(temp)){f.Write(b);f.Flush(true);}File.Move(temp,path,overwrite:true);}finally{File.Delete(temp);}using var c=Open();using var q=c.CreateCommand();q.CommandText="INSERT INTO pdfs(id,json,path) VALUES($id,$json,$path) ON CONFLICT(id) DO UPDATE SET json=$json,path=$path";q.Parameters.AddWithValue("$id",name);q.Parameters.AddWithValue("$json",System.Text.Json.JsonSerializer.Serialize(pdf with{PdfBase64=""}));q.Parameters.AddWithValue("$path",path);q.ExecuteNonQuery();return path;}
 /// <summary>
 /// Returns null when there is no row, when the file is gone, or when its current hash differs from
 /// the stored one.
 /// </summary>
 public (InvoiceTestPdf Pdf,string Path)?CachedPdf(Guid operation,bool cancel){using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT json,path FROM pdfs WHERE id=$id";q.Parameters.AddWithValue("$id",operation.ToString("N")+(cancel?"-S":""));using var r=q.ExecuteReader();if(!r.Read())return null;var pdf=System.Text.Json.JsonSerializer.Deserialize<InvoiceTestPdf>(r.GetString(0))!;var path=r.GetString(1);return File.Exists(path)&&Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Equals(pdf.Sha256,StringComparison.OrdinalIgnoreCase)?(pdf,path):null;}
 /// <summary>
 /// Settings row 2 holds the receivables, and an empty array is returned when it is absent.
 /// </summary>
 public InvoiceReceivable[] Receivables{get{using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT json FROM settings WHERE id=2";var j=q.ExecuteScalar()as string;return j is null?Array.Empty<InvoiceReceivable>():System.Text.Json.JsonSerializer.Deserialize<InvoiceReceivable[]>(j)!;}}
 public void SetReceivables(InvoiceReceivable[] values)=>Put("settings","2",values);
 /// <summary>
 /// Auto-print lists unclaimed READY PAYMENT or TRIAL_CART print requests, newest first.
 /// </summary>
 public InvoiceTestLocalResult Result(){var result=new InvoiceTestLocalResult(Config,Documents,Requests.Where(x=>x.State is"AWAITING_SALE"or"QUEUED"or"RETRY"or"BLOCKED").ToArray(),null,null,null,Requests.Where(x=>x.Request.Scenario is"PAYMENT"or"TRIAL_CART"&&x.Request.Delivery=="PRINT"&&x.State=="READY"&&!PrintClaimed(x.Request.OperationId)).Select(x=>x.Request.OperationId).ToArray(),false){Receivables=Receivables};return result;}
 /// <summary>
 /// Only the first auto-print operation is tried. The PDF is attached only when config is enabled
 /// and a single READY PRINT document's invoice number matches a verified, non-cancellation cached
 /// PDF of this mode.
 /// </summary>
 public InvoiceTestLocalResult ResultWithPreparedPrint(){var result=Result();var operation=result.AutoPrint?.FirstOrDefault()??Guid.Empty;if(!result.Config.Enabled||operation==Guid.Empty)return result;var document=result.Documents.SingleOrDefault(x=>x.OperationId==operation&&x.State=="READY"&&x.Delivery=="PRINT");if(document?.InvoiceNumber is null||CachedPdf(operation,false)is not(var pdf,var path)||pdf.Number!=document.InvoiceNumber||pdf.Cancellation||pdf.Mode!=Mode)return result;return result with{Pdf=pdf,PdfPath=path};}}
