/*
 * Keeps a synthetic QA checkout ledger in a SQLite file. The constructor checks the scope, the
 * path and the product catalogue, creates or verifies the tables, pins the catalogue fingerprint
 * and the scope JSON, and seeds inventory. Commit builds a validated envelope through
 * BuildEnvelope, hashes its canonical JSON, and writes the sale, stock movements, an outbox row
 * and a receipt in one immediate transaction. Drain then sends outbox rows to a QaCentral in
 * sequence order and marks each one ACKED only when the acknowledgement matches. Fault is invoked
 * with a step name at fixed points between these writes.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DorleNix; using Jallavan.Application;
namespace Jallavan.QaCheckout;public sealed class QaStore:IDisposable{static readonly JsonSerializerOptions Json=new(){WriteIndented=false};readonly SqliteConnection db;public readonly QaScope Scope;readonly Dictionary<string,QaProduct> productIndex;public IReadOnlyDictionary<string,QaProduct> Products=>productIndex;public Action<string>? Fault;
    /// <summary>
    /// When stock is null only the in-memory product is replaced. The path check compares prefixes
    /// case-insensitively, rejects reparse points on every existing ancestor directory, and also
    /// checks the database file and its -wal and -shm sidecars when they exist.
    /// </summary>
    internal void ReplaceQaProduct(QaProduct product,int? stock){if(stock!=null)Exec("UPDATE inventory SET quantity=$q WHERE ean=$e",("$q",D(stock.Value)),("$e",product.Ean));productIndex[product.Ean]=product;}public static void CheckQaPath(string path){var full=Path.GetFullPath(path);var root=Path.GetFullPath(M2.CandidatePaths.Root)+Path.DirectorySeparatorChar;Require(full.StartsWith(root,StringComparison.OrdinalIgnoreCase),"QA_DATABASE_ROOT_ONLY");for(var d=new DirectoryInfo(Path.GetDirectoryName(full)!);d!=null;d=d.Parent)if(d.Exists)Require((d.Attributes&FileAttributes.ReparsePoint)==0,"QA_DATABASE_ANCESTOR_REPARSE");foreach(var item in new[]{full,full+"-wal",full+"-shm"})if(File.Exists(item))Require((File.GetAttributes(item)&FileAttributes.ReparsePoint)==0,"QA_DATABASE_REPARSE");}
    /// <summary>
    /// Hash gives 64 lowercase hex characters of SHA-256 over UTF-8 text; Require throws with the
    /// reason code as its message.
    /// </summary>
    public static string Hash(string s)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();public static void Require(bool ok,string reason){if(!ok)throw new InvalidOperationException(reason);}
    /// <summary>
    /// Duplicate EANs make ToDictionary throw before any Require runs; product Ids must also be
    /// distinct and the catalogue non-empty.
    /// </summary>
    public QaStore(string path,QaScope scope,IEnumerable<QaProduct> products){Require(scope==QaScope.Fixture,"SYNTHETIC_QA_SCOPE_ONLY");CheckQaPath(path);Scope=scope;productIndex=products.ToDictionary(x=>x.Ean,StringComparer.Ordinal);Require(Products.Count>0&&Products.Values.Select(x=>x.Id).Distinct().Count()==Products.Count,"QA_IDENTITIES_AMBIGUOUS");Require(!Products.ContainsKey("00000005000000"),"LEGACY_DRS_EXCLUDED");
        // A DRS product needs a non-negative fee, a config and positive units, while a non-DRS
        // product must have a fee of exactly 0 and no config; VAT is a fraction from 0 to 1.
        foreach(var p in Products.Values)Require(p.Id!=Guid.Empty&&p.Vat is>=0m and<=1m&&p.Tax!=null&&p.Stock!=null&&(p.Drs&&p.Fee is>=0m&&p.DrsConfig!=null&&p.DrsUnits>0||!p.Drs&&p.Fee==0m&&p.DrsConfig==null),"QA_PRODUCT_AUTHORITY_MISSING");
        // existed is read before Open because opening creates the file; an existing file must
        // already hold all seven tables and is never repaired, and Pooling=false lets Dispose
        // release the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);bool existed=File.Exists(path);db=new(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false}.ToString());db.Open();if(existed)Require(Convert.ToInt32(Scalar("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('scope','sales','inventory','movements','outbox','receipts','catalogue')"))==7,"QA_EXISTING_DATABASE_INCOMPLETE_NO_REPAIR");
        // Quantities and deltas are stored as TEXT written by D so decimals stay exact; the
        // movements key (sale_id, ean) fits Commit, which writes one row per EAN per sale.
        Exec("PRAGMA journal_mode=WAL;PRAGMA synchronous=FULL;PRAGMA foreign_keys=ON;PRAGMA busy_timeout=2000;CREATE TABLE IF NOT EXISTS scope(singleton INTEGER PRIMARY KEY CHECK(singleton=1),json TEXT NOT NULL);CREATE TABLE IF NOT EXISTS sales(id TEXT PRIMARY KEY,hash TEXT NOT NULL,body TEXT NOT NULL);CREATE TABLE IF NOT EXISTS inventory(ean TEXT PRIMARY KEY,quantity TEXT NOT NULL);CREATE TABLE IF NOT EXISTS movements(sale_id TEXT NOT NULL,ean TEXT NOT NULL,delta TEXT NOT NULL,PRIMARY KEY(sale_id,ean));CREATE TABLE IF NOT EXISTS outbox(seq INTEGER PRIMARY KEY AUTOINCREMENT,sale_id TEXT NOT NULL UNIQUE,hash TEXT NOT NULL,state TEXT NOT NULL DEFAULT 'PENDING',attempts INTEGER NOT NULL DEFAULT 0);CREATE TABLE IF NOT EXISTS receipts(sale_id TEXT PRIMARY KEY,text TEXT NOT NULL,state TEXT NOT NULL DEFAULT 'PENDING');");
        // Serializing products in EAN order makes the fingerprint independent of input order.
        Exec("CREATE TABLE IF NOT EXISTS catalogue(singleton INTEGER PRIMARY KEY CHECK(singleton=1),fingerprint TEXT NOT NULL)");var catalogue=Hash(JsonSerializer.Serialize(Products.Values.OrderBy(x=>x.Ean)));
        // The first open stores the fingerprint; later opens fail if any product field changed.
        if(Scalar("SELECT fingerprint FROM catalogue WHERE singleton=1") is not string storedCatalogue)Exec("INSERT INTO catalogue VALUES(1,$h)",("$h",catalogue)); else Require(storedCatalogue==catalogue,"QA_CATALOGUE_CHANGED_REQUIRES_REVIEW");
        var json=JsonSerializer.Serialize(scope);if(Scalar("SELECT json FROM scope WHERE singleton=1") is not string stored)Exec("INSERT INTO scope VALUES(1,$s)",("$s",json)); else Require(stored==json,"QA_SCOPE_MISMATCH");
        // INSERT OR IGNORE keeps existing quantities across reopens; rows left SENDING by an
        // interrupted Drain go back to PENDING so they are resent.
        SeedInventory(db,Products.Values);Require((string)Scalar("PRAGMA quick_check")=="ok","QA_DATABASE_CORRUPT");Exec("UPDATE outbox SET state='PENDING' WHERE state='SENDING'");}
    /// <summary>
    /// One transaction and one reused command insert every product; a failure before Commit leaves
    /// no rows.
    /// </summary>
    internal static void SeedInventory(SqliteConnection db,IEnumerable<QaProduct> products){using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT OR IGNORE INTO inventory VALUES($e,$q)";c.Parameters.AddWithValue("$e","");c.Parameters.AddWithValue("$q","");foreach(var product in products){c.Parameters["$e"].Value=product.Ean;c.Parameters["$q"].Value=D(product.Stock!.Value);c.ExecuteNonQuery();}tx.Commit();}
    /// <summary>
    /// Null argument values are bound as DBNull; the caller owns and disposes the command.
    /// </summary>
    public SqliteCommand Cmd(string sql,params (string,object?)[] args){var c=db.CreateCommand();c.CommandText=sql;foreach(var(n,v)in args)c.Parameters.AddWithValue(n,v??DBNull.Value);return c;}
    public void Exec(string sql,params (string,object?)[] args){using var c=Cmd(sql,args);c.ExecuteNonQuery();}
    public object? Scalar(string sql,params (string,object?)[] args){using var c=Cmd(sql,args);return c.ExecuteScalar();}
    /// <summary>
    /// Invariant culture keeps the decimal point stable, as in "1.5"; Stock throws when the EAN has
    /// no inventory row.
    /// </summary>
    public static string D(decimal d)=>d.ToString(System.Globalization.CultureInfo.InvariantCulture);public decimal Stock(string ean)=>decimal.Parse((string)Scalar("SELECT quantity FROM inventory WHERE ean=$e",("$e",ean))!,System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Table names are concatenated into SQL, so only four names are accepted; Pending counts both
    /// PENDING and SENDING rows.
    /// </summary>
    public int Count(string table)=>table is not ("sales"or"movements"or"outbox"or"receipts")?throw new ArgumentException():Convert.ToInt32(Scalar("SELECT count(*) FROM "+table));public int Pending=>Convert.ToInt32(Scalar("SELECT count(*) FROM outbox WHERE state!='ACKED'"));
    /// <summary>
    /// Rows come back in insertion order, and confirmedOnly keeps only sales whose outbox row is
    /// ACKED.
    /// </summary>
    public IReadOnlyList<SaleRecord> Sales(bool confirmedOnly=false){using var c=Cmd(confirmedOnly?"SELECT sales.body FROM sales JOIN outbox ON outbox.sale_id=sales.id WHERE outbox.state='ACKED' ORDER BY sales.rowid":"SELECT body FROM sales ORDER BY rowid");using var r=c.ExecuteReader();var list=new List<SaleRecord>();while(r.Read())list.Add(JsonSerializer.Deserialize<QaEnvelope>(r.GetString(0))!.Sale);return list;}
    public QaEnvelope Envelope(SaleRecord sale)=>BuildEnvelope(sale,Scope,Products);
    public static QaEnvelope BuildEnvelope(SaleRecord sale,QaScope Scope,IReadOnlyDictionary<string,QaProduct> Products)
    {Require(sale.Id.Length>0&&sale.Lines.Any(x=>!x.IsDrs)&&sale.Lines.All(x=>x.IsDrs||x.Quantity!=0),"QA_EMPTY_SALE");
     // drs sums deposit units per (config, fee) pair to be matched against the cart's DRS lines.
     var lines=new List<OfflineSaleLineContract>();var drs=new Dictionary<(Guid,decimal),int>();
     // The index counts only non-DRS lines, so line ids do not shift when DRS lines are reordered.
     foreach(var (line,index) in sale.Lines.Where(x=>!x.IsDrs).Select((line,index)=>(line,index)))
     {
      // Open items are accepted only when a rounding adjustment is present; otherwise their EAN
      // falls through to the catalogue lookup and fails as unknown.
      if(sale.RoundingAdjustment is not null&&line.Ean.StartsWith("OPEN:",StringComparison.Ordinal))
      {
       // For "OPEN:Bakery:1500" the last colon is at 11, so the category is "Bakery"; a value of 5
       // or less means there is no category segment.
       var categoryLength=line.Ean.LastIndexOf(':');var category=categoryLength>5?line.Ean[5..categoryLength]:"";
       // The price must be a whole number from 1 to 999999999, equal to the EAN suffix formatted
       // with "0", and the name must equal the category.
       Require(category.Length>0&&line.Name==category&&line.OriginalPrice is>0m and<=999999999m&&line.Ean[(categoryLength+1)..]==line.OriginalPrice.ToString("0",System.Globalization.CultureInfo.InvariantCulture)&&line.OriginalPrice==decimal.Truncate(line.OriginalPrice),"QA_INVALID_OPEN_ITEM");
       var categoryId=GuidFrom("open-category/"+category);
       // Open lines carry an empty product id, no EAN or tax data, and the open-item flag with a
       // category id derived from the name.
       lines.Add(new(
        GuidFrom(sale.Id+"/open-line/"+index+"/"+line.Ean),Guid.Empty,line.Name,null,line.Quantity,line.OriginalPrice,line.DiscountedPrice,
        line.Total,null,null,0m,0m,0L,false,null,null,null,null,null,null,(line.OriginalPrice-line.DiscountedPrice)*line.Quantity,
        0m,0m,line.DiscountPercent==0m?"NONE":"LINE",line.DiscountPercent,
        null,null,null,null,null,null,true,null,categoryId,category,line.IsAgeRestricted,null));
       continue;
      }
      // The cart price must equal the current catalogue price.
      Require(Products.TryGetValue(line.Ean,out var product),"QA_BARCODE_UNKNOWN");var knownProduct=Products[line.Ean];Require(line.OriginalPrice==knownProduct.Price,"QA_PRICE_CHANGED_IN_CART");
      // Three bottles with DrsUnits 2 add 6 units to their (config, fee) key.
      if(knownProduct.Drs){var key=(knownProduct.DrsConfig!.Value,knownProduct.Fee!.Value);drs[key]=drs.GetValueOrDefault(key)+line.Quantity*knownProduct.DrsUnits;}
      // Ids derived from sale id, index and EAN make rebuilding the same sale yield the same
      // envelope and hash.
      var id=GuidFrom(sale.Id+"/line/"+index+"/"+line.Ean);
      lines.Add(new(
       id,knownProduct.Id,line.Name,line.Ean,line.Quantity,line.OriginalPrice,line.DiscountedPrice,
       line.Total,knownProduct.Tax,knownProduct.Vat,knownProduct.Fee.GetValueOrDefault(),knownProduct.Drs?line.Quantity*knownProduct.DrsUnits:0,1L,false,null,null,null,null,null,knownProduct.DrsConfig,(line.OriginalPrice-line.DiscountedPrice)*line.Quantity,
       0m,0m,line.DiscountPercent==0m?"NONE":"LINE",line.DiscountPercent,
       null,null,null,null,null,null,false,null,null,null,false,null));
     }
     // Each (config, fee) key needs exactly one DRS line.
     var drsLines=sale.Lines.Where(x=>x.IsDrs).ToList();Require(drsLines.Count==drs.Count,"QA_DRS_LINES_MISMATCH");
     // That line must have EAN "QA-DRS:" plus the config, the fee as its price, the summed units
     // as its quantity, and no discount.
     foreach(var (key,qty) in drs)Require(drsLines.Count(x=>x.Ean=="QA-DRS:"+key.Item1&&x.OriginalPrice==key.Item2&&x.Quantity==qty&&x.DiscountPercent==0m)==1,"QA_DRS_CONFIGURATION_MISMATCH");
     var before=drsLines.Sum(line=>line.Total);
     var expectedTotal=CheckoutAmounts.Total(sale.Lines,sale.CartDiscountPercent,sale.RoundingAdjustment!=null);
     // Cash rounding applies only when an adjustment is present and the payment method is the one
     // later mapped to CASH.
     var expectedFinal=sale.RoundingAdjustment!=null&&sale.PaymentMethod=="Készpénz"?CheckoutAmounts.RoundCash(expectedTotal):expectedTotal;
     // The recorded adjustment must equal the final amount minus the unrounded total.
     Require(expectedTotal>=0m&&expectedFinal==sale.Total&&sale.RoundingAdjustment.GetValueOrDefault()==expectedFinal-expectedTotal&&sale.CartDiscountPercent>=0m&&sale.CartDiscountPercent<=100m,"QA_TOTAL_MISMATCH");
     // For cash, the amount received must cover the total and the change must be exact.
     Require(sale.PaymentMethod is "Készpénz" or "Bankkártya","QA_PAYMENT_METHOD");Require(sale.PaymentMethod!="Készpénz"||sale.CashReceived>=sale.Total&&sale.Change==sale.CashReceived-sale.Total,"QA_CASH_TENDER_MISMATCH");
     // Gross is the sum of price times quantity over non-DRS lines and the goods net is the total
     // minus DRS; with gross 1000, total 1050 and DRS 100, the net is 950 and the discount is 50.
     var env=new OfflineCashSaleContract(1,Scope.Tenant,Scope.Store,Scope.Terminal,Scope.Device,GuidFrom("QA_CASH_SESSION"),GuidFrom(sale.Id),GuidFrom(sale.Id+"/pay"),GuidFrom(sale.Id+"/receipt"),GuidFrom(sale.Id+"/op"),
      sale.Id,sale.Id,"HUF",Scope.Operator.ToString(),new DateTimeOffset(sale.CreatedAt),sale.Lines.Where(x=>!x.IsDrs).Sum(x=>x.OriginalPrice*x.Quantity),sale.Lines.Where(x=>!x.IsDrs).Sum(x=>x.OriginalPrice*x.Quantity)-(expectedTotal-before),expectedTotal-before,before,expectedFinal-expectedTotal,expectedFinal,lines,null,null,sale.PaymentMethod=="Készpénz"?"CASH":"CARD");
     return new(Scope,sale,env);
    }
    /// <summary>
    /// The Guid is the first 16 bytes of SHA-256 over the prefixed text, so equal inputs give equal
    /// ids.
    /// </summary>
    public static Guid GuidFrom(string value)=>new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("SYNTHETIC_QA_ONLY/"+value))[..16]);
    public bool Commit(SaleRecord draft) => Commit(draft,null);
    internal bool Commit(SaleRecord draft,OfflineCashSaleContract? testerContract)
    {var env=testerContract==null?Envelope(draft):new QaEnvelope(Scope,draft,testerContract);var canonical=JsonSerializer.Serialize(env,Json);var hash=Hash(canonical);Exec("BEGIN IMMEDIATE");
     // Repeating a sale with the same hash returns false and changes nothing; a different hash
     // throws, and the catch rolls back.
     try{if(Scalar("SELECT hash FROM sales WHERE id=$id",("$id",draft.Id))is string existing){Require(existing==hash,"QA_IDEMPOTENCY_CONFLICT");Exec("ROLLBACK");return false;}
      Exec("INSERT INTO sales VALUES($id,$hash,$body)",("$id",draft.Id),("$hash",hash),("$body",canonical));Fault?.Invoke("AFTER_SALE");
      // DRS and open lines are skipped, and products with TracksUnits false get no movement; lines
      // of quantity 2 and 1 for one EAN give delta -3.
      foreach(var product in draft.Lines.Where(x=>!x.IsDrs&&!x.Ean.StartsWith("OPEN:",StringComparison.Ordinal)).GroupBy(x=>x.Ean))if(Products[product.Key].TracksUnits){var delta=-product.Sum(x=>x.Quantity);Exec("INSERT INTO movements VALUES($id,$ean,$delta)",("$id",draft.Id),("$ean",product.Key),("$delta",D(delta)));Exec("UPDATE inventory SET quantity=$q WHERE ean=$e",("$q",D(Stock(product.Key)+delta)),("$e",product.Key));}
      // The outbox row reuses the sale hash, which Drain sends and checks against the
      // acknowledgement.
      Fault?.Invoke("AFTER_INVENTORY");Exec("INSERT INTO outbox(sale_id,hash) VALUES($id,$hash)",("$id",draft.Id),("$hash",hash));if(testerContract!=null)M2.TesterSaleDelivery.Enqueue(this,draft.Id,testerContract);
      // The receipt text is stored in the same transaction, so Receipt finds text for every
      // committed sale.
      Exec("INSERT INTO receipts(sale_id,text) VALUES($id,$text)",("$id",draft.Id),("$text","QA PRÓBABIZONYLAT — NEM ADÓÜGYI BIZONYLAT\n"+ReceiptPrinter.BuildText(draft,null)));Fault?.Invoke("BEFORE_COMMIT");Exec("COMMIT");return true;
     }catch{Exec("ROLLBACK");throw;}}
    public string Receipt(string id)=>Scalar("SELECT text FROM receipts WHERE sale_id=$id",("$id",id))as string??throw new InvalidOperationException("QA_SALE_NOT_COMMITTED");
    /// <summary>
    /// Drain takes the oldest unacknowledged row one at a time; the reader is closed before the
    /// update because both use the same connection.
    /// </summary>
    public int Drain(QaCentral central){var sent=0;while(true){using(var c=Cmd("SELECT sale_id,body,sales.hash FROM outbox JOIN sales ON sales.id=outbox.sale_id WHERE state!='ACKED' ORDER BY seq LIMIT 1")){using var r=c.ExecuteReader();if(!r.Read())break;var id=r.GetString(0);var body=r.GetString(1);var hash=r.GetString(2);r.Close();
        // A failed Accept resets the row to PENDING and rethrows, stopping the drain; a mismatched
        // acknowledgement throws and leaves the row SENDING until the next open resets it.
        Exec("UPDATE outbox SET state='SENDING',attempts=attempts+1 WHERE sale_id=$id",("$id",id));QaAck ack;try{ack=central.Accept(body,hash);}catch{Exec("UPDATE outbox SET state='PENDING' WHERE sale_id=$id",("$id",id));throw;}Require(ack.Scope==Scope&&ack.SaleId==id&&ack.Hash==hash&&ack.Sequence>0,"QA_ACK_NOT_CANONICAL");Fault?.Invoke("AFTER_ACK_BEFORE_LOCAL");Exec("UPDATE outbox SET state='ACKED' WHERE sale_id=$id",("$id",id));sent++;}}return sent;}
    public void Dispose()=>db.Dispose();}
