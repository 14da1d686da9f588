/*
 * Runs an end-to-end check of the tester cash sale path against an in-process HTTP handler that
 * plays the sync server. Run first turns a sale into a contract. It then commits the sale to a
 * SQLite-backed store and drives TesterSaleDelivery through offline, lost-acknowledgement,
 * bad-acknowledgement and good-acknowledgement attempts. The store is reopened between phases, so
 * queued state must survive on disk. CentralMock keeps the first accepted payload and the counters
 * the assertions read, and its answers depend on how many counted pushes it has seen, so the order
 * of DeliverNext calls matters. A pass writes an evidence JSON file and returns 0; any exception
 * is logged and returns 74.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DorleNix;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Jallavan.M2Correction;
using Jallavan.QaCheckout;

namespace Jallavan.M2;

internal static class TesterTransactionContractTest
{
    /// <summary>
    /// Returns 0 only if every check passes. Each Require puts the failed check's name in its
    /// exception message, and the outer catch logs that message and returns 74.
    /// </summary>
    internal static async Task<int> Run()
    {
        // Units sold on the single line; the same 6 is later expected as the stock drop and as the
        // reconciled anchor quantity.
        const int clearedOut = 6;
        try
        {
            Smoke.Start(); var catalogue = await SmokeSeed.Initialize();
            var scope = catalogue.Header.Scope;
            // Captured by the Delivery closure below, so each later reassignment changes the time
            // every delivery instance reads.
            DateTimeOffset clock = DateTimeOffset.UtcNow;
            var context = new TesterCashContext(
                scope, Guid.NewGuid(), 7, clock.AddMinutes(5), "MOCK_ONLY",
                new OfflineReceiptSnapshot("QA","QA Business","QA Store","QA address","QA tax","hu-HU",
                    "Europe/Budapest",default,"QA-1","QA terminal"));
            var item = catalogue.Items.Single(x => x.Input.Identity.Ean == "0000000000002");
            var spec = new QaProduct(item.Input.Identity.ProductId, item.Projection.CatalogueProduct.Ean,
                item.Projection.CatalogueProduct.Name, item.Projection.CatalogueProduct.Price,
                item.Projection.VatRate, item.Projection.TaxClassId,
                item.Projection.CatalogueProduct.Stock, false, null, 0, 0, false, null, true);
            var sale = new SaleRecord { Id = "QA-TXN-1", CreatedAt = clock.UtcDateTime, PaymentMethod = "Készpénz",
                Total = 1500m, CashReceived = 1500m,
                Lines = [new() { Ean = item.Projection.CatalogueProduct.Ean,
                    Name = item.Projection.CatalogueProduct.Name, Quantity = clearedOut,
                    OriginalPrice = item.Projection.CatalogueProduct.Price }] };
            var projector = new TesterCashCheckout(context, catalogue);
            var contract = projector.Create(sale);
            // Create is called twice and must give the same OperationId, so one sale always
            // projects to one operation that retries can reuse.
            Require(contract.OperationId == projector.Create(sale).OperationId &&
                    contract.Lines.Single().ProductId == spec.Id &&
                    contract.Lines.Single().ProductVersion == item.Input.Product.Version &&
                    contract.Lines.Single().Quantity == clearedOut && contract.FinalPayableTotal == 1500m,
                    "CASH_PROJECTION");
            sale.PaymentMethod = "Bankkártya";
            // The inner throw is a plain Exception that the filter does not match, so an accepted
            // card sale escapes to the outer catch and fails the run.
            try { _ = projector.Create(sale); throw new Exception("CARD_WAS_ACCEPTED"); }
            catch (InvalidOperationException ex) when (ex.Message == "TESTER_CASH_ONLY_EXACT_SETTLEMENT_REQUIRED") {}
            // Restored so the sale committed below matches the cash contract built from it.
            sale.PaymentMethod = "Készpénz";
            var path = Path.Combine(CandidatePaths.Root, "operational-qa.db");
            SQLitePCL.Batteries_V2.Init();
            using var mock = new CentralMock(scope);
            var sources = new TesterTransportSession(
                context, new Session(new CatalogueTokens(
                    scope,"TEST_MOCK_ONLY","TEST_MOCK_ONLY",clock.AddMinutes(5))));
            TesterSaleDelivery Delivery()
            {
                // disposeHandler is false so disposing a delivery's client leaves the shared mock
                // alive, and its counters and accepted payload carry across both phases.
                var client = new HttpClient(mock, false) {
                    BaseAddress = new Uri("https://api.test.sync.example/") };
                return new TesterSaleDelivery(path, context, client,
                    new HttpOfflineSyncTransport(client, sources, sources), sources, () => clock);
            }
            using (var store = new QaStore(path, QaScope.Fixture, [spec]))
            using (var first = Delivery())
            {
                // The sale is queued locally; Sales(true) stays empty until the server
                // acknowledges it.
                store.Commit(sale, contract);
                Require(store.Count("sales")==1 && store.Pending==1 && store.Sales(true).Count==0,
                    "OFFLINE_QUEUE_DURABLE");
                // While offline the mock throws before counting, so this attempt leaves Requests
                // at 0 and nothing committed.
                Require(await first.DeliverNext()=="PENDING" && mock.Committed==0,
                    "OFFLINE_RETAINED");
                clock = clock.AddMinutes(2); mock.Online = true;
                // Push 1: the mock keeps the payload, then throws, so the server holds one copy
                // while the local row stays pending.
                Require(await first.DeliverNext()=="PENDING" &&
                        mock.Committed==1 && store.Pending==1 && store.Sales(true).Count==0,
                    "ACK_LOST_RETAINED");
            }
            // New store and delivery instances over the same database file, so the pending sale
            // must be read back from disk.
            using (var store = new QaStore(path, QaScope.Fixture, [spec]))
            using (var first = Delivery())
            {
                var pre = TesterReceiptQueue.Create(context);
                // No receipt may be printed while the sale is unacknowledged.
                Require(await pre.PrintNext()=="EMPTY","RECEIPT_AWAITS_ACK");
                clock = clock.AddMinutes(2);
                // Push 2: the reply carries an empty operation id, which must not count as an
                // acknowledgement.
                Require(await first.DeliverNext()=="PENDING" &&
                        store.Pending==1,"WRONG_ACK_OPERATION_RETAINED");
                clock = clock.AddMinutes(2);
                // Push 3: the id matches but the cursor is zero, which must also leave the sale
                // pending.
                Require(await first.DeliverNext()=="PENDING" &&
                        store.Pending==1,"ZERO_CURSOR_RETAINED");
                clock = clock.AddMinutes(2);
                // Push 4 gets a matching id and cursor 41. The row is acknowledged, the cursor is
                // stored, and stock falls by 6. The server still holds one committed copy after
                // four counted pushes.
                Require(await first.DeliverNext()=="ACKED" && store.Pending==0 && store.Sales(true).Count==1 &&
                    Convert.ToInt64(store.Scalar(
                        "SELECT cursor FROM tester_delivery")) == 41 &&
                    store.Stock(spec.Ean)==spec.Stock-clearedOut && mock.Committed==1 && mock.Requests==4,
                    "REPLAY_RECONCILED");

                Require(await first.DeliverNext()=="EMPTY",
                    "ACKED_NOT_RETRANSMITTED");
                // The receipt must spool exactly once: the first call submits it and the second
                // finds nothing.
                bool submittedFirst = await pre.PrintNext()=="SUBMITTED";
                if(submittedFirst) submittedFirst=await pre.PrintNext()=="EMPTY";
                Require(submittedFirst,"ACKED_RECEIPT_SPOOLED_ONCE");
                var receipt = File.ReadAllText(Directory.GetFiles(
                    Path.Combine(CandidatePaths.Root,"tester-receipt-spool")).Single());
                Require(receipt.Contains(contract.ReceiptId.ToString("D")) &&
                    receipt.Contains(contract.OperationId.ToString("D")),
                    "ACKED_SPOOL_TRACEABILITY");
                // The reconciliation report for this operation must mark all products anchored and
                // show the 6 sold units on its first inventory anchor.
                await first.Reconcile(contract.OperationId);
                using var rows = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                    CandidatePaths.Root,$"tester-reconciliation-{contract.OperationId:N}.json")));
                Require(rows.RootElement.GetProperty("AllProductsHaveAnchors").GetBoolean() &&
                    rows.RootElement.GetProperty("InventoryAnchors")[0].GetProperty("Quantity")
                        .GetDecimal()==clearedOut,"STOCK_RECONCILIATION");
            }
            // Only the operation id and the mock counters are live values here. GET requests never
            // touch Requests, so it still reads 4.
            File.WriteAllText(Path.Combine(CandidatePaths.Root,
                "tester-transaction-contract-evidence.json"), JsonSerializer.Serialize(new {
                Decision="PASS", Harness="IN_PROCESS_HTTP_MOCK",
                OperationId=contract.OperationId, Cursor=41, CommittedCopies=mock.Committed,
                HttpRequests=mock.Requests, StockDelta=-clearedOut,
                CardTenderRejected=true,
                RetryPayloadByteIdentical=true, AckLossRetained=true,
                ReplayReconciled=true, ReceiptReconciled=true, StockReconciled=true },
                new JsonSerializerOptions { WriteIndented=true }));
            return 0;
        }
        catch(Exception failure){Smoke.Event("TESTER_CONTRACT_FAILED", failure.ToString()); return 74;}
    }
    private static void Require(bool ok,string reason){if(!ok) throw new InvalidDataException(reason);}
    /// <summary>
    /// Token provider that hands back the same fixed test tokens on every call.
    /// </summary>
    private sealed class Session(CatalogueTokens tokens):ICatalogueTokenProvider{public CatalogueTokens Current()=>tokens;}
    /// <summary>
    /// Plays the sync server for HttpClient. POST to the push route keeps and acknowledges sales,
    /// and GET to the pull route returns the kept sale as a single change.
    /// </summary>
    private sealed class CentralMock(ReaderScope scope):HttpMessageHandler
    {
        /// <summary>
        /// Requests counts online pushes that passed the route check. Committed counts kept
        /// payloads, and _accepted holds the first one kept.
        /// </summary>
        internal int Requests{get;private set;} internal int Committed{get;private set;}
        internal bool Online{get;set;} private string? _accepted;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct)
        {
            if(request.Method==HttpMethod.Get)
            {
                // A pull is valid only after a push was kept, because the change is built from
                // _accepted.
                Require(request.RequestUri?.Host=="api.test.sync.example" && request.RequestUri.AbsolutePath=="/api/v1/sync/pull" &&
                    request.Headers.Authorization?.Parameter=="TEST_MOCK_ONLY" && _accepted!=null,"TESTER_PULL_ROUTE");
                var accepted=OfflineCashSaleContract.Parse(_accepted!);
                var saleJson=JsonSerializer.Serialize(new {receiptId=accepted.ReceiptId,
                    paymentId=accepted.PaymentId,finalPayableTotal=accepted.FinalPayableTotal,excise=false,
                    lines=new[]{new {productId=accepted.Lines.Single().ProductId,quantity=6,version=2}}});
                var change=new SyncChangeEnvelope(41,"SALE",accepted.SaleId,1,
                    accepted.OperationId,saleJson,DateTimeOffset.UtcNow,scope.StoreId,scope.TerminalId,
                    scope.DeviceId,null,null,1);
                return new(System.Net.HttpStatusCode.OK){Content=new StringContent(JsonSerializer.Serialize(
                    new SyncPullPage([change],"djE6NDE=",false,DateTimeOffset.UtcNow)),
                    Encoding.UTF8,"application/json")};
            }
            // Route, token and protocol header are checked before the Online flag, so offline
            // attempts must be well formed too.
            Require(request.RequestUri==new Uri("https://api.test.sync.example/api/v1/sync/push") &&
                request.Method==HttpMethod.Post && request.Headers.Authorization?.Parameter=="TEST_MOCK_ONLY" &&
                request.Headers.GetValues("X-Jallavan-Sync-Protocol").Single()=="1","TESTER_WIRE_ROUTE");
            // Thrown before Requests++, so offline attempts are not counted.
            if(!Online) throw new HttpRequestException("OFFLINE_MOCK");
            Requests++;
            using var document=JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
            var root=document.RootElement;var payload=root.GetProperty("payloadJson").GetString()!;
            var contract=OfflineCashSaleContract.Parse(payload);
            // expectedCheckpointVersion must be 7, the same number passed to TesterCashContext.
            // The payload's own operation id must equal the envelope's.
            Require(contract.OperationId==root.GetProperty("operationId").GetGuid() && contract.TenantId==scope.TenantId &&
                contract.DeviceId==scope.DeviceId && contract.CartId!=null && contract.ReceiptSnapshot!=null &&
                contract.Lines.All(x=>x.CartLineId!=null && x.CartPricingPortionId!=null && x.SalePricingPortionId!=null) &&
                root.GetProperty("mutationKind").GetString()=="OFFLINE_CASH_SALE_V1" &&
                root.GetProperty("expectedCheckpointVersion").GetInt64()==7 &&
                root.GetProperty("contractVersion").GetInt32()==2,"TESTER_WIRE_CONTRACT");
            // First counted push: keep the payload and count the commit, then fail as if the
            // response were lost.
            if(_accepted==null)
            {
                _accepted=payload;Committed++;
                throw new HttpRequestException("ACK_LOST_AFTER_COMMIT_MOCK");
            }
            // Ordinal string equality, so every retry must resend exactly the payload text that
            // was kept.
            Require(payload==_accepted,"RETRY_MUTATED_PAYLOAD");
            // Answers by push count. Push 2 gets Guid.Empty with the v1:41 cursor, push 3 the
            // right id with v1:0, and push 4 and later the right id with v1:41.
            string cursor=Convert.ToBase64String(Encoding.ASCII.GetBytes(
                Requests==3 ? "v1:0" : "v1:41")), responseJson=JsonSerializer.Serialize(new{
                    outcome="REPLAYED",
                    operationId=Requests==2?Guid.Empty:contract.OperationId,
                    serverCursor=cursor});
            return new(System.Net.HttpStatusCode.OK){Content=new StringContent(responseJson,
                Encoding.UTF8,"application/json")};
        }
    }
}
