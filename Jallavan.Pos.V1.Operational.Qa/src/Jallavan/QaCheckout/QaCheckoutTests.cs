/*
 * Runs synthetic checkout checks against SQLite-backed QaStore and QaCentral models, giving each
 * scenario its own directory under root. Check passes its condition to QaStore.Require and records
 * the name. Throws records the name only when the action throws. The names are written to
 * core-tests.json and returned.
 */
using System.Text.Json;
using DorleNix;using Jallavan.M1Qa;using Jallavan.M2Correction;
namespace Jallavan.QaCheckout{
public static class QaCheckoutTests{
 public static List<string> Run(string root){
  // Plain and negative are the catalogue products priced 123 and -140; First throws if either is
  // absent.
  int DrsFee=75;var pass=new List<string>();QaProduct[] specs=QaSession.Store.Products.Values.ToArray();QaProduct plain=specs.First(x=>x.Price==123M),negative=specs.First(x=>x.Price==-140M);
  void Check(string name,bool value){QaStore.Require(value,"TEST:"+name);pass.Add(name);}
  // Any exception counts as a pass; an action that completes throws FALSE_PASS instead.
  void Throws(string name,Action f){try{f();}catch{pass.Add(name);return;}throw new Exception("FALSE_PASS:"+name);}
  // Each tag gets its own local.db, and the full catalogue is used unless a variant is passed in.
  QaStore Store(string tag,IEnumerable<QaProduct>? ps=null)=>new(Path.Combine(root,tag,"local.db"),QaScope.Fixture,ps??specs);
  Throws("outside candidate root cannot open SQLite",()=>QaStore.CheckQaPath(Path.Combine(Path.GetTempPath(),"not-jallavan-qa.db")));
  // Plain starts at stock 12, so one sold unit leaves 11. Committing the identical sale again
  // returns false and changes nothing.
  using(QaStore s=Store("dedup")){var sale=Sale("same",plain,1);Check("first atomic Sale commit",s.Commit(sale));Check("repeat exact Sale is replay",!s.Commit(sale));Check("Sale/outbox/receipt counts exactly one",s.Count("sales")==1&&s.Count("outbox")==1&&s.Count("receipts")==1);Check("stock moved once",s.Stock(plain.Ean)==11);sale.EmployeeName="different";Throws("same ID different immutable payload rejected",()=>s.Commit(sale));Check("conflict does not move inventory",s.Stock(plain.Ean)==11);}
  // The fault hook throws at the named stage. All four tables must stay empty and stock must stay
  // 12, so each stage rolls back fully.
  foreach(string stage in new[]{"AFTER_SALE","AFTER_INVENTORY","BEFORE_COMMIT"}){using QaStore s=Store("fault-"+stage);s.Fault=x=>{if(x==stage)throw new IOException("injected");};Throws("transaction rollback "+stage,()=>s.Commit(Sale(stage,plain)));Check("no partial Sale/movement/outbox/receipt "+stage,s.Count("sales")==0&&s.Count("movements")==0&&s.Count("outbox")==0&&s.Count("receipts")==0&&s.Stock(plain.Ean)==12);}
  // Selling 20 from 12 leaves -8, and both sides must accept that.
  using(QaStore s=Store("negativeStock")){var neg=Sale("large",plain,20);s.Commit(neg);using QaCentral c=new(Path.Combine(root,"negativeStock","central.db"),QaScope.Fixture,specs);s.Drain(c);Check("negative stock allowed locally and centrally",s.Stock(plain.Ean)==-8&&c.Stock(plain.Ean)==-8);Check("single authoritative QA ACK",s.Pending==0&&c.Sales==1);}
  // 3×123 plus -140 gives a total of 229, so cash 300 leaves 71 change. The negative-priced
  // product still drops to 11 after one unit.
  using(QaStore s=Store("signed")){var neg=Sale("signed",plain,3);neg.Lines.Add(new CartLine{Ean=negative.Ean,Name=negative.Name,OriginalPrice=-140,Quantity=1});neg.Total=229;neg.CashReceived=300;neg.Change=71;s.Commit(neg);var back=s.Sales().Single();Check("signed prices survive SQLite and receipt",back.Lines.Last().Total==-140&&s.Receipt(neg.Id).Contains("-140"));Check("negative price does not imply DRS",back.Lines.All(x=>!x.IsDrs));Check("explicit QA unit stock rule independent of price sign",s.Stock(negative.Ean)==11);}
  // With DropAfterCommit, Central records the sale but Drain throws. The second Drain must replay
  // without adding a second sale or moving stock again.
  using(QaStore s=Store("lostAck"))using(QaCentral c=new(Path.Combine(root,"lostAck","central.db"),QaScope.Fixture,specs)){s.Commit(Sale("lost",plain));c.DropAfterCommit=true;Throws("Central commit with lost ACK remains pending",()=>s.Drain(c));Check("committed once despite lost ACK",c.Sales==1&&c.Stock(plain.Ean)==11&&s.Pending==1);s.Drain(c);Check("retry replays and does not duplicate stock",c.Sales==1&&c.Stock(plain.Ean)==11&&s.Pending==0);}
  using(QaStore s=Store("badAck"))using(QaCentral c=new(Path.Combine(root,"badAck","central.db"),QaScope.Fixture,specs)){s.Commit(Sale("bad",plain));c.WrongAck=true;Throws("HTTP-like success without matching ACK rejected",()=>s.Drain(c));Check("wrong ACK never advances outbox",s.Pending==1);c.WrongAck=false;s.Drain(c);Check("correct replay ACK eventually accepted",s.Pending==0&&c.Sales==1);}
  // The outbox row is left in SENDING when the store closes, simulating a crash mid-send.
  string restart=Path.Combine(root,"restart","local.db");using(QaStore s=Store("restart")){s.Commit(Sale("restart",plain));s.Exec("UPDATE outbox SET state='SENDING'");}
  // Reopening the same file must still count the SENDING row as pending.
  using(QaStore s=new(restart,QaScope.Fixture,specs)){Check("restart preserves immutable Sale and pending operation",s.Sales().Count==1&&s.Pending==1&&s.Stock(plain.Ean)==11);using QaCentral c=new(Path.Combine(root,"restart","central.db"),QaScope.Fixture,specs);s.Drain(c);Check("restart replay drains once",c.Sales==1&&s.Pending==0);}
  // Two one-unit sales take Central stock from 12 to 10 once it is back online.
  using(QaStore s=Store("offline"))using(QaCentral c=new(Path.Combine(root,"offline","central.db"),QaScope.Fixture,specs)){s.Commit(Sale("offline1",plain));s.Commit(Sale("offline2",plain));c.Online=false;Throws("offline retains durable queued Sales",()=>s.Drain(c));Check("offline no Central effects",c.Sales==0&&s.Pending==2);c.Online=true;s.Drain(c);Check("reconnect converges both Sales exactly once",c.Sales==2&&s.Pending==0&&c.Stock(plain.Ean)==10);}
  // Raising the total by one and giving zero cash must both be refused before any sale row is
  // written.
  using(QaStore s=Store("authority")){var bad=Sale("tamper",plain);bad.Total++;Throws("tampered total rejected",()=>s.Commit(bad));bad=Sale("cash",plain);bad.CashReceived=0;Throws("insufficient cash rejected",()=>s.Commit(bad));Check("rejected Sale has no effects",s.Count("sales")==0);}
  Throws("missing VAT remains blocked",()=>Store("missingVAT",specs.Select(x=>x.Ean==plain.Ean?x with{Vat=null}:x)));
  Throws("missing stock remains blocked",()=>Store("missingStock",specs.Select(x=>x.Ean==plain.Ean?x with{Stock=null}:x)));
  Throws("ambiguous EAN refused",()=>Store("duplicate",specs.Concat(new[]{plain})));
  // The first open creates the scope database under the fixture scope, so reopening it with
  // another tenant must fail.
  using(Store("scope")){}Throws("tenant scope substitution refused",()=>new QaStore(Path.Combine(root,"scope","local.db"),QaScope.Fixture with{Tenant=Guid.NewGuid()},specs));
  // Reuses the scope database, so a changed price for a known EAN must be refused on reopen.
  Throws("restart cannot silently change catalogue price",()=>Store("scope",specs.Select(x=>x.Ean==plain.Ean?x with{Price=124}:x)));
  // An empty existing file must make the constructor throw rather than build a schema in it.
  string incomplete=Path.Combine(root,"incomplete.db");File.WriteAllBytes(incomplete,Array.Empty<byte>());Throws("existing incomplete DB never silently initialized",()=>new QaStore(incomplete,QaScope.Fixture,specs));
  var drs=plain with{Id=Guid.NewGuid(),Ean="0000000000075",Price=99,Drs=true,DrsConfig=Guid.NewGuid(),Fee=DrsFee,DrsUnits=1};
  // Two units at 99 plus two 75 fees give 198 + 150 = 348. The copy adds a second fee line under a
  // new Id, and that commit must throw.
  using(QaStore s=Store("drs75",new[]{drs})){var sale=Sale("fee75",drs,2);sale.Lines[0].HasDrsFee=true;sale.Lines.Add(new CartLine{Ean="QA-DRS:"+drs.DrsConfig,Name="QA DRS75",OriginalPrice=75,Quantity=2,IsDrs=true});sale.Total=348;sale.CashReceived=348;s.Commit(sale);Check("native DRS uses explicit75 not implicit50",s.Sales().Single().Total==348&&s.Sales().Single().Lines.Last().Total==150);sale.Id="QA-doubled";sale.Lines.Add(sale.Lines.Last().Clone());Throws("duplicate DRS fee rejected",()=>s.Commit(sale));}
  // The 10% discount is not applied: -145×2 stays -290.
  Check("signed price credit is excluded from discounts",new CartLine{OriginalPrice=-145,DiscountPercent=10,Quantity=2}.Total==-290);
  Check("Webshop unchecked never eligible",!QaSession.PublicationAllowed(false,true));Check("selected Webshop still needs other conditions",!QaSession.PublicationAllowed(true,false));Check("missing Woo ID not publication error",QaSession.PublicationAllowed(true,true));
  File.WriteAllText(Path.Combine(root,"core-tests.json"),JsonSerializer.Serialize(new{passed=pass.Count,checks=pass,execution="SYNTHETIC_SQLITE_MODEL_NOT_REAL_API",dom="MOCK_ONLY"}));return pass;}
 /// <summary>
 /// Total and cash both equal price×qty, so the sale has no change. The fixed UTC timestamp keeps
 /// repeated payloads identical.
 /// </summary>
 internal static SaleRecord Sale(string id,QaProduct p,int qty=1)=>new(){Id="QA-"+id,CreatedAt=new(2026,11,4,10,0,0,DateTimeKind.Utc),TerminalId="QA",EmployeeId=1,EmployeeName="Synthetic operator",PaymentMethod="Készpénz",Total=p.Price*qty,CashReceived=p.Price*qty,Lines=new(){new CartLine{Ean=p.Ean,Name=p.Name,OriginalPrice=p.Price,Quantity=qty}}};
}}
