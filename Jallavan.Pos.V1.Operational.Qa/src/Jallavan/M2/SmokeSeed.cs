/*
 * Builds the synthetic checkout catalogue for a smoke run. On a fresh run it serializes six
 * fixture products into rows and serves them to the real bootstrap code through an in-process
 * HttpMessageHandler. It then writes a fixture-authority record and loads the accepted catalogue.
 * On resume it skips HTTP and rereads the stored catalogue, accepting it only if every proof is
 * synthetic. Smoke mode must be enabled first.
 */
namespace Jallavan.M2{using System;using System.IO;using System.Linq;using System.Net;using Jallavan.Application;using Jallavan.M1Qa;using Jallavan.M2Correction;using Jallavan.M4;using J=System.Text.Json.JsonSerializer;using A=System.Text.Json.Serialization.JsonPropertyNameAttribute;
/// <summary>Local authority bridge; synthetic facts only, no pricing or purchase behavior.</summary>
public static class SmokeSeed{public static int Requests=0;
 /// <summary>
 /// The single now value is shared by every proof and the token expiry.
 /// </summary>
 internal static async System.Threading.Tasks.Task<CheckoutCatalogue> Initialize(){Smoke.RequireMode();var now=DateTimeOffset.UtcNow;
  // The scope is fixed, so a resumed run can compare it with the scope in the stored header.
  var scope=new ReaderScope(Guid.Parse("10000000-0000-0000-0000-000000000001"),Guid.Parse("20000000-0000-0000-0000-000000000001"),Guid.Parse("30000000-0000-0000-0000-000000000001"),Guid.Parse("40000000-0000-0000-0000-000000000001"),Guid.Parse("50000000-0000-0000-0000-000000000001"),"TESTER");
  // In derives every per-product value from n. For n=3 the product id ends in 000000000003 and the
  // package barcode ends in "03". The ean is bound as UNIT with factor 1 and the package barcode
  // as PACKAGE with factor 6. drs=true fills the drs-dependent id and amounts that are otherwise
  // null or zero. All five proofs are SyntheticQa with the same note and time.
  Input In(int n,string ean,string name,decimal price,bool drs=false)=>new(new IdentityLink(scope.TenantId,"QA-"+n,Guid.Parse($"60000000-0000-0000-0000-{n:000000000000}"),ean,$"00900000000{n:00}",6m),
   new ProductEditorSnapshot(Guid.Parse($"60000000-0000-0000-0000-{n:000000000000}"),name,1m,"db",price,false,drs,drs?Guid.Parse("70000000-0000-0000-0000-000000000001"):null,Guid.Parse("80000000-0000-0000-0000-000000000001"),1,ean,$"00900000000{n:00}",6m,Guid.Parse("90000000-0000-0000-0000-000000000001"),.27m,0,0,null,drs?1m:0,new[]{new ProductBarcodeBinding(ean,"UNIT",1m,true),new ProductBarcodeBinding($"00900000000{n:00}","PACKAGE",6,true)}),12,drs?75m:0,"QA fixture",true,false,null,null,Array.Empty<string>(),
   new Proof(scope.TenantId,scope.StoreId,EvidenceSource.SyntheticQa,"POS-V1-OFFLINE-FIXTURE-NOT-COMMERCIAL-AUTHORITY",now),new Proof(scope.TenantId,scope.StoreId,EvidenceSource.SyntheticQa,"POS-V1-OFFLINE-FIXTURE-NOT-COMMERCIAL-AUTHORITY",now),new Proof(scope.TenantId,scope.StoreId,EvidenceSource.SyntheticQa,"POS-V1-OFFLINE-FIXTURE-NOT-COMMERCIAL-AUTHORITY",now),new Proof(scope.TenantId,scope.StoreId,EvidenceSource.SyntheticQa,"POS-V1-OFFLINE-FIXTURE-NOT-COMMERCIAL-AUTHORITY",now),new Proof(scope.TenantId,scope.StoreId,EvidenceSource.SyntheticQa,"POS-V1-OFFLINE-FIXTURE-NOT-COMMERCIAL-AUTHORITY",now),null,true);
  // The six fixtures cover normal prices, two negative prices, a zero price and one drs item
  // (n=6).
  var inputs=new[]{In(1,"0000000000001","QA Apple",123m),In(2,"0000000000002","QA Water",250m),In(3,"999990099999","QA Bottle return -140",-140m),In(4,"999990099998","QA Bottle return -150",-150m),In(5,"0000000000005","QA Zero price",0),In(6,"0000000000006","QA DRS item (synthetic configured fee)",250m,true)};
  // The resume path fails if the stored catalogue is missing or its scope differs from the fixed
  // one.
  if(CandidatePaths.Resuming){var s=new CatalogueStore(CandidatePaths.Root).Read()??throw new InvalidDataException("QA_REPLAY_CATALOGUE_MISSING");
   if(s.Header.Scope!=scope)throw new UnauthorizedAccessException("QA_REPLAY_SCOPE_MISMATCH");
   // Each stored payload is parsed back through ProjectionAcceptance.ReadInput. Each JsonDocument
   // is disposed per row.
   var replay=s.Rows.Select(r=>{using var d=System.Text.Json.JsonDocument.Parse(r.Payload);return ProjectionAcceptance.ReadInput(d.RootElement);}).ToArray();
   // A null proof also fails this test, because null?.Source is null and so differs from
   // SyntheticQa.
   if(replay.Length==0||replay.Any(x=>x.MetadataProof?.Source!=EvidenceSource.SyntheticQa||x.PriceProof?.Source!=EvidenceSource.SyntheticQa||x.VatProof?.Source!=EvidenceSource.SyntheticQa||x.DrsProof?.Source!=EvidenceSource.SyntheticQa||x.StockProof?.Source!=EvidenceSource.SyntheticQa))throw new InvalidDataException("REAL_AUTHORITY_REPLAY_NOT_ALLOWED");
   // The replayed catalogue is loaded using the first row's price-proof time.
   Smoke.Event("LOCAL_SYNTHETIC_REPLAY_NO_BOOTSTRAP",new{s.Header.Digest,rows=s.Rows.Length,Requests=0});return CheckoutCatalogue.Load(scope,replay[0].PriceProof!.ObservedAt,true)!;}
  // Each row is a PRODUCT at version 1 whose payload wraps the fixture input with projection name
  // and version fields.
  var rows=inputs.Select(x=>new Row("PRODUCT",x.Product.ProductId,1,J.Serialize(new{TenantId=scope.TenantId,Projection="legacy-product-projection-v1",ProjectionVersion=1,SchemaVersion=1,x}))).ToArray();
  var server=new StableCatalogue(new Source(rows),()=>DateTimeOffset.UtcNow);
  var tokens=new Tokens(new CatalogueTokens(scope,"SYNTHETIC-DEVICE-NOT-A-CREDENTIAL","SYNTHETIC-OPERATOR-NOT-A-CREDENTIAL",now.AddMinutes(5)));
  var handler=new FixtureHttp(server,scope);
  var transport=HttpCatalogueTransport.ForOfflineTests(handler,scope,tokens,()=>DateTimeOffset.UtcNow,true);
  // Bootstrap reaches FixtureHttp only through the transport. The finally block disposes the
  // transport whether or not bootstrap throws.
  try{await CandidateCatalogueConnection.Bootstrap(scope,tokens,transport,default);
   // Records that the fixture rows carry no pricing or stock authority.
   File.WriteAllText(Path.Combine(CandidatePaths.Root,"fixture-authority.json"),J.Serialize(new{Authority="GENERATED_SYNTHETIC_FIXTURE",PricingAuthority=false,sourcePriceAuthority="SYNTHETIC_ONLY",sourceVatAuthority="SYNTHETIC_ONLY",StockAuthority=false,rows=inputs}));
   var catalogue=CheckoutCatalogue.Load(scope,DateTimeOffset.UtcNow,false)!;
   Smoke.Event("CATALOGUE_ACCEPTED_HTTP_BRIDGE",new{rows=rows.Length,Requests,catalogue.Header.Digest,Transport="NO SOCKET: intercepting HttpMessageHandler",RefundRows=new[]{-140,-150}});return catalogue;}finally{transport.Dispose();}}
 sealed class Tokens(CatalogueTokens value):ICatalogueTokenProvider{public CatalogueTokens Current()=>value;}
 /// <summary>
 /// Returns the same row array on every capture, whatever scope is passed.
 /// </summary>
 sealed class Source(Row[] rows):IAtomicCatalogueSource{public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Row>> CaptureAsync(ReaderScope scope,System.Threading.CancellationToken ct)=>System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<Row>>(rows);}
 sealed class FixtureHttp(StableCatalogue server,ReaderScope scope):System.Net.Http.HttpMessageHandler{protected override async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage req,System.Threading.CancellationToken ct){Requests++;
   // Accepts only the fixed host, bearer parameter and operator token. Single also throws if the
   // operator header holds more than one value.
   if(req.RequestUri?.Host!="api.test.jallavan.example"||req.Headers.Authorization?.Parameter!="SYNTHETIC-DEVICE-NOT-A-CREDENTIAL"||!req.Headers.TryGetValues("X-Jallavan-Operator-Token",out var op)||op.Single()!="SYNTHETIC-OPERATOR-NOT-A-CREDENTIAL")throw new UnauthorizedAccessException("OFFLINE_SCOPE_ONLY");
   var path=req.RequestUri.AbsolutePath;object body;
   // POST begins a snapshot. GET on snapshots/{id} reads two rows from the offset query value, so
   // "?offset=2" becomes Read(scope,id,2,2).
   if(req.Method==System.Net.Http.HttpMethod.Post&&path=="/api/v2/catalogue/snapshots")body=await server.BeginAsync(scope,ct);
   else if(req.Method==System.Net.Http.HttpMethod.Get&&path.StartsWith("/api/v2/catalogue/snapshots/",StringComparison.Ordinal)){var id=Uri.UnescapeDataString(path["/api/v2/catalogue/snapshots/".Length..]);int offset=int.Parse(req.RequestUri.Query.TrimStart('?').Split('&')
    .Single(s=>s.StartsWith("offset=",StringComparison.Ordinal))[7..]);body=server.Read(scope,id,offset,2);}
   else throw new InvalidOperationException("OFFLINE_ROUTE_NOT_ALLOWED");
   // Each allowed route answers 200 with the body serialized as JSON.
   return new(HttpStatusCode.OK){Content=new System.Net.Http.StringContent(J.Serialize(body),System.Text.Encoding.UTF8,"application/json")};}}
 }
}
