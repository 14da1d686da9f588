/*
 * Runs a synthetic point-of-sale QA session: QaSession keeps a local QaStore and, unless a tester
 * checkout is installed, a QaCentral that stands in for the central sales ledger in its own SQLite
 * file. QaCentral.Accept takes a hashed envelope, checks that it matches the canonical envelope
 * rebuilt from its sale, and then records the sale and its stock movements in one transaction. A
 * resent sale with the same hash is acknowledged again with its original sequence. Receipts are
 * spooled to a file whose name comes from the sale id, and a physical print is allowed only once
 * per spooled receipt.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
using DorleNix;

namespace Jallavan.QaCheckout;

public sealed class QaCentral:IDisposable
{
    /// <summary>
    /// products is keyed by EAN and is also used to rebuild envelopes, so replacing a product
    /// changes which bodies pass the contract check.
    /// </summary>
    readonly SqliteConnection db;readonly QaScope scope;readonly Dictionary<string,QaProduct> products;
    /// <summary>
    /// Test switches: Online=false rejects every Accept, DropAfterCommit fails one acknowledgement
    /// after the commit and then clears itself, and WrongAck returns a bad hash.
    /// </summary>
    public bool DropAfterCommit,WrongAck,Online=true;
    /// <summary>
    /// Inventory is overwritten only when a stock value is given, but the product record is always
    /// replaced.
    /// </summary>
    internal void ReplaceQaProduct(QaProduct product,int? stock)
    {
        if(stock is not null)Exec("UPDATE inventory SET quantity=$q WHERE ean=$e",("$q",QaStore.D(stock.Value)),("$e",product.Ean));
        products[product.Ean]=product;
    }
    public QaCentral(string path,QaScope scope,IEnumerable<QaProduct> products)
    {
        QaStore.Require(scope==QaScope.Fixture,"SYNTHETIC_QA_SCOPE_ONLY");
        QaStore.CheckQaPath(path);
        this.scope=scope;this.products=products.ToDictionary(x=>x.Ean);
        // With pooling off, disposing the connection releases the database file.
        db=new(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false}.ToString());
        db.Open();
        // Quantities are stored as text and read back with an invariant-culture parse. The
        // movements key (id, ean) allows one row per product per sale.
        Exec("PRAGMA synchronous=FULL;CREATE TABLE IF NOT EXISTS sales(seq INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT UNIQUE,hash TEXT,body TEXT);CREATE TABLE IF NOT EXISTS inventory(ean TEXT PRIMARY KEY,quantity TEXT);CREATE TABLE IF NOT EXISTS movements(id TEXT,ean TEXT,delta TEXT,PRIMARY KEY(id,ean));");
        QaStore.SeedInventory(db,products);
    }
    /// <summary>
    /// The caller owns and disposes the returned command.
    /// </summary>
    SqliteCommand Cmd(string sql,params(string,object)[] args){var c=db.CreateCommand();c.CommandText=sql;foreach(var(k,v)in args)c.Parameters.AddWithValue(k,v);return c;}
    void Exec(string sql,params(string,object)[] args){using var c=Cmd(sql,args);c.ExecuteNonQuery();}
    object Scalar(string sql,params(string,object)[] args){using var c=Cmd(sql,args);return c.ExecuteScalar()!;}
    public int Sales=>Convert.ToInt32(Scalar("SELECT count(*) FROM sales"));
    /// <summary>
    /// An unknown EAN returns no row, so the parse fails instead of returning zero.
    /// </summary>
    public decimal Stock(string e)=>decimal.Parse((string)Scalar("SELECT quantity FROM inventory WHERE ean=$e",("$e",e))!,System.Globalization.CultureInfo.InvariantCulture);
    public QaAck Accept(string body,string hash)
    {
        if(!Online)throw new IOException("QA_LINK_OFFLINE");
        QaStore.Require(QaStore.Hash(body)==hash,"QA_PAYLOAD_HASH");
        var env=JsonSerializer.Deserialize<QaEnvelope>(body)!;
        QaStore.Require(env.Scope==scope,"QA_CENTRAL_SCOPE");
        // The body must serialize exactly like the envelope rebuilt from its own sale with the
        // current scope and products, so any edited or stale field is rejected.
        QaStore.Require(JsonSerializer.Serialize(env)==JsonSerializer.Serialize(QaStore.BuildEnvelope(env.Sale,scope,products)),"QA_CENTRAL_CONTRACT_MISMATCH");
        var id=env.Sale.Id;
        // IMMEDIATE takes the write lock first, so the duplicate lookup and the insert cannot
        // interleave with another writer.
        Exec("BEGIN IMMEDIATE");
        bool dup;
        try
        {
            // A stored hash marks a replay, which passes only if it is the same payload.
            var prev=Scalar("SELECT hash FROM sales WHERE id=$id",("$id",id)) as string;dup=prev is not null;
            if(dup)QaStore.Require(prev==hash,"QA_CENTRAL_DUPLICATE_CONFLICT");
            else
            {
                Exec("INSERT INTO sales(id,hash,body) VALUES($id,$h,$b)",("$id",id),("$h",hash),("$b",body));
                // Lines are grouped by barcode so that each product gets a single movement row.
                // For example, lines of 2 and 3 units with stock 10 give a delta of -5 and a stock
                // of 5. An unknown barcode throws here and is rolled back.
                foreach(var g in env.Contract.Lines.Where(x=>!x.IsOpenItem).GroupBy(x=>x.Barcode))
                    if(products[g.Key].TracksUnits)
                    {
                        var delta=-g.Sum(x=>x.Quantity);
                        Exec("INSERT INTO movements VALUES($id,$e,$q)",("$id",id),("$e",g.Key),("$q",QaStore.D(delta)));
                        Exec("UPDATE inventory SET quantity=$q WHERE ean=$e",("$q",QaStore.D(Stock(g.Key)+delta)),("$e",g.Key));
                    }
            }
            Exec("COMMIT");
        }
        catch{Exec("ROLLBACK");throw;}
        // The sale stays committed, so a retry finds it as a duplicate and gets the original
        // sequence back.
        if(DropAfterCommit){DropAfterCommit=false;throw new IOException("QA_ACK_LOST_AFTER_CENTRAL_COMMIT");}
        // The sequence is read after the commit, so a replay reports the first insert's seq with
        // Replayed set.
        return new(scope,id,WrongAck?"WRONG":hash,Convert.ToInt64(Scalar("SELECT seq FROM sales WHERE id=$id",("$id",id))),dup);
    }
    /// <summary>
    /// A checkout completed on a terminal reaches the ledger as its canonical envelope, the same
    /// body the outbox sends, so a later drain of that sale replays it.
    /// </summary>
    public Task<QaAck> CheckoutAsync(SaleCheckoutRequest request,string stage)
    {
        // The sale must belong to the request's id and terminal, and only OK checkouts are
        // recorded.
        QaStore.Require(request.Sale.Id==request.SaleId&&request.Sale.TerminalId==request.TerminalId&&request.Status=="OK","QA_CHECKOUT_REQUEST_MISMATCH");
        var body=JsonSerializer.Serialize(QaStore.BuildEnvelope(request.Sale,scope,products));
        var ack=Accept(body,QaStore.Hash(body));
        Jallavan.M2.Smoke.Event("QA_CENTRAL_CHECKOUT",new{stage,request.SaleId,request.PaymentMethod,ack.Sequence,ack.Replayed});
        // Accept runs synchronously, so the task is already completed.
        return Task.FromResult(ack);
    }
    public void Dispose()=>db.Dispose();
}

/// <summary>A terminal's completed checkout as the QA ledger takes it.</summary>
public sealed record SaleCheckoutRequest(string SaleId,string TerminalId,string PaymentMethod,string Status,string? Authorization,string? Error,SaleRecord Sale);
public static class QaSession
{
    /// <summary>
    /// Store and Central are set by Initialize, and Central stays null when a tester checkout is
    /// installed.
    /// </summary>
    public static QaStore Store{get;private set;}=null!;
    public static QaCentral Central{get;private set;}=null!;
    public static string PaymentOutcome="CAPTURED";
    public static bool PrinterFails;
    /// <summary>
    /// Held open with no sharing for the whole session, so a second process cannot open the same
    /// candidate root.
    /// </summary>
    static System.IO.FileStream? terminalLock;
    internal const string QaReceiptHeader="QA PRÓBABIZONYLAT — NEM ADÓÜGYI BIZONYLAT\n";
    internal static bool JalnoVexPhysicalPrinting{get;set;}
    internal static Jallavan.M2.TesterCashCheckout? TesterCheckout{get;set;}
    internal static Jallavan.M2.TesterSaleDelivery? TesterDelivery{get;set;}
    internal static Jallavan.M2.TesterReceiptQueue? TesterReceipts{get;set;}
    /// <summary>
    /// TesterCheckout must be set before this call for the mock central to be skipped.
    /// </summary>
    internal static void Initialize(IReadOnlyList<Jallavan.M2.CheckoutCatalogueItem> items)
    {
        var candidate=Jallavan.M2.CandidatePaths.Root;
        // Opening fails if another process holds the lock.
        terminalLock=new(System.IO.Path.Combine(candidate,"terminal.lock"),System.IO.FileMode.OpenOrCreate,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None);
        SQLitePCL.Batteries_V2.Init();
        var products=items.Select(item=>
        {
            var c=item.Projection.CatalogueProduct;var input=item.Input;
            return new QaProduct(item.Projection.Identity.ProductId,c.Ean,c.Name,c.Price,item.Projection.VatRate,item.Projection.TaxClassId,input.Stock,c.HasDrs,item.Projection.DrsConfigurationId,input.DrsFee,(int)input.Product.DrsQuantityPerMerchandiseUnit,c.WebshopEnabled,item.Projection.WooProductId,true);
        }).ToArray();
        Store=new(System.IO.Path.Combine(candidate,"operational-qa.db"),QaScope.Fixture,products);
        if(TesterCheckout is null)Central=new(System.IO.Path.Combine(candidate,"central-mock.db"),QaScope.Fixture,products);
    }
    internal static void SetJalnoVexQaProduct(string ean,bool enabled,string? name,decimal? price,int? stock)
    {
        var before=Store.Products[ean];
        // Enabling sets the deposit configuration, a fee of 50 and one deposit unit. Disabling
        // clears all three. A null name or price keeps the earlier value.
        var product=before with{Name=name??before.Name,Price=price??before.Price,Drs=enabled,DrsConfig=enabled?Jallavan.M2.JalnoVexCatalogueQa.DepositConfiguration:null,Fee=enabled?50:0m,DrsUnits=enabled?1:0};
        Store.ReplaceQaProduct(product,stock);Central?.ReplaceQaProduct(product,stock);
    }
    public static void Commit(SaleRecord sale)
    {
        // Any payment outcome other than CAPTURED fails with a code carrying that outcome. A total
        // of zero passes, and a negative total does not.
        QaStore.Require(PaymentOutcome=="CAPTURED","QA_PAYMENT_"+PaymentOutcome);QaStore.Require(sale.Total>=0m,"QA_NEGATIVE_NET_PAYMENT_POLICY_NOT_ACCEPTED");
        Store.Commit(sale,TesterCheckout?.Create(sale));
    }
    public static IReadOnlyList<SaleRecord> VisibleSales()=>Store.Sales(TesterCheckout is not null);
    // Only an acknowledged delivery row whose payload matches its digest can be returned as the confirmed receipt.
    internal static OfflineCashSaleContract ConfirmedReceipt(SaleRecord sale)
    {
        using var command=Store.Cmd("SELECT payload,digest FROM tester_delivery WHERE sale_id=$id AND status='ACKED' AND cursor>0",("$id",sale.Id));
        // Only the first matching row is read, and its digest is checked before the payload is
        // parsed.
        using var r=command.ExecuteReader();QaStore.Require(r.Read(),"TESTER_RECEIPT_REQUIRES_ACK");var payload=r.GetString(0);QaStore.Require(QaStore.Hash(payload)==r.GetString(1),"TESTER_RECEIPT_DIGEST_MISMATCH");return OfflineCashSaleContract.Parse(payload);
    }
    public static bool Print(SaleRecord sale)
    {
        var r=Store.Receipt(sale.Id);
        // A simulated printer failure marks the receipt FAILED and writes no spool file.
        if(PrinterFails)
        {
            Store.Exec("UPDATE receipts SET state='FAILED' WHERE sale_id=$id",("$id",sale.Id));return false;
        }
        var dir=System.IO.Path.Combine(Jallavan.M2.CandidatePaths.Root,"receipt-spool");System.IO.Directory.CreateDirectory(dir);
        // The file name is the hash of the sale id, the same name the physical print path uses.
        var path=System.IO.Path.Combine(dir,QaStore.Hash(sale.Id)+".txt");
        // A reprint may only reproduce the existing spool text. CreateNew and the disk flush make
        // the first write final.
        if(System.IO.File.Exists(path))QaStore.Require(System.IO.File.ReadAllText(path)==r,"QA_RECEIPT_IMMUTABLE");
        else{using var f=new System.IO.FileStream(path,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.Read);var b=System.Text.Encoding.UTF8.GetBytes(r);f.Write(b);f.Flush(true);}
        Store.Exec("UPDATE receipts SET state='SPOOLED' WHERE sale_id=$id",("$id",sale.Id));return true;
    }
    internal static string? ReprintJalnoVexReceipt(SaleRecord sale)
    {
        if(!JalnoVexPhysicalPrinting)return "FILE_ONLY";
        try{
            // A reprint builds its text from the sale, not from the spool file, and adds a copy
            // header.
            return ReceiptPrinter.SubmitJalnoVexQa("MÁSOLAT — JALLAVAN\n"+ReceiptPrinter.BuildText(sale,null)).ToString();
        }catch(Exception ex){Jallavan.M2.Smoke.Event("QA_PHYSICAL_REPRINT_ERROR",new{sale.Id,Error=ex.GetType().Name});return "UNKNOWN";}
    }
    internal static string? SubmitJalnoVexPhysicalReceipt(SaleRecord sale)
    {
        if(!JalnoVexPhysicalPrinting)return "FILE_ONLY";
        var path=System.IO.Path.Combine(Jallavan.M2.CandidatePaths.Root,"receipt-spool",QaStore.Hash(sale.Id));
        var attempt=path+".physical-print-attempt";
        try
        {
            // A missing spool file throws and ends as UNKNOWN.
            var text=System.IO.File.ReadAllText(path+".txt");
            // Tester printable content must start with one of the non-fiscal headers and contain no control characters other than line breaks.
            if((!text.StartsWith(QaReceiptHeader,System.StringComparison.Ordinal)&&
                !text.StartsWith("QA SYNTHETIC - NOT A SALE / NOT FISCAL\n",System.StringComparison.Ordinal))||
                text.Any(c=>char.IsControl(c)&&c is not('\n'or'\r')))return "INVALID_QA_RECEIPT";
            // Exclusive attempt creation makes accidental duplicate print not retryable.
            if(System.IO.File.Exists(attempt))return "ALREADY_ATTEMPTED";
            // The marker is created before submission, so a crash during printing still blocks a
            // retry. If another caller creates it first, CreateNew throws and the result is
            // UNKNOWN.
            using(new System.IO.FileStream(attempt,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){}
            // The synthetic header is swapped for the non-fiscal header before printing.
            if(text.StartsWith("QA SYNTHETIC - NOT A SALE / NOT FISCAL\n",System.StringComparison.Ordinal))
                text=QaReceiptHeader+text["QA SYNTHETIC - NOT A SALE / NOT FISCAL\n".Length..];
            return ReceiptPrinter.SubmitJalnoVexQa(text).ToString();
        }catch(Exception ex){Jallavan.M2.Smoke.Event("QA_PHYSICAL_PRINT_ERROR",new{sale.Id,Error=ex.GetType().Name});return "UNKNOWN";}
    }
    public static bool PublicationAllowed(bool webshopSelected,bool remainingConditions)=>webshopSelected&&remainingConditions;
    /// <summary>
    /// Each member is null-checked because Initialize may not have run or may have skipped Central.
    /// The terminal lock is released last.
    /// </summary>
    public static void Dispose(){TesterDelivery?.Dispose();Store?.Dispose();Central?.Dispose();terminalLock?.Dispose();}
}
