/*
 * Runs an in-process contract test of the tester receipt queue against a fake printer. It seeds a
 * catalogue and builds cash sales through TesterCashCheckout. It commits them to a SQLite QA
 * store, marks them acknowledged with direct SQL, then drives PrintNext and Reprint through
 * success, duplicate acknowledgement, an unavailable printer, a timeout and an interrupted claim.
 * Every step shares one database file and the fake printer's text list, so later counts depend on
 * earlier prints. A failed Require throws; any exception is logged and yields 74, while a pass
 * writes a JSON evidence file and returns 0.
 */
#nullable enable
using System.Text.Json;
using System.Text.RegularExpressions;
using DorleNix;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
using Jallavan.QaCheckout;
namespace Jallavan.M2;
internal static class TesterReceiptContractTest
{
    internal static async Task<int> Run()
    {
        try
        {
            Smoke.Start();
            var catalogue = await SmokeSeed.Initialize();
            var scope = catalogue.Header.Scope;
            var expectedReceipt = new OfflineReceiptSnapshot("QA", "QA Legal Name", "QA Store",
                "QA address", "QA tax", "hu-HU", "Europe/Budapest", default, "QA-1", "QA terminal", null, null, null);
            // Cash authority expires five minutes after this point, so every Create call below
            // must happen within that window.
            var context = new TesterCashContext(scope, Guid.NewGuid(), 7,
                DateTimeOffset.UtcNow.AddMinutes(5), "MOCK_ONLY", expectedReceipt, null);
            // Single throws unless exactly one seeded item has this EAN.
            var product = catalogue.Items.Single(x => x.Input.Identity.Ean == "0000000000006");
            var catalogProduct = product.Projection.CatalogueProduct;
            var spec = new QaProduct(product.Projection.Identity.ProductId, catalogProduct.Ean, catalogProduct.Name,
                catalogProduct.Price, product.Projection.VatRate, product.Projection.TaxClassId,
                catalogProduct.Stock, true, product.Projection.DrsConfigurationId, product.Input.DrsFee, 1, false, null, true);
            var builder = new TesterCashCheckout(context, catalogue);
            var path = Path.Combine(CandidatePaths.Root, "operational-qa.db");
            SQLitePCL.Batteries_V2.Init();
            var fake = new FakePrinter();
            // The 50 ms submission timeout is what turns the held outcome further down into
            // TIMEOUT_UNKNOWN.
            var queue = new TesterReceiptQueue(path, context, fake, TimeSpan.FromMilliseconds(50));
            var first = Sale("QA-RECEIPT-1", catalogProduct);
            var one = builder.Create(first);
            // This store is disposed before a second one is opened on the same file, so the later
            // successful print runs after a database reopen.
            using (var store = new QaStore(path, QaScope.Fixture, [spec]))
            {
                store.Commit(first, one);
                Require(await queue.PrintNext() == "EMPTY" && fake.Texts.Count == 0, "NO_PRINT_BEFORE_ACK");
            }
            using var s = new QaStore(path, QaScope.Fixture, [spec]);
            Acknowledge(first, s);
            Require(await queue.PrintNext() == "SUBMITTED", "SUCCESS_AFTER_RESTART");
            var receipt = fake.Texts.Single();
            // Collapsing runs of spaces and tabs lets column-padded receipt text match the
            // single-spaced fields below.
            var compact = Regex.Replace(receipt, @"[ \t]+", " ");
            // Expected amounts follow from Sale: 2 × 250 = 500 merchandise, 2 × 75 = 150 DRS, 650
            // total.
            Require(new[] { catalogProduct.Name, catalogProduct.Ean, "2 x 250 Ft 500 Ft", "ÁFA: 27%",
                "2 x 75 Ft = 150 Ft", "650 Ft", "Készpénz", "QA Legal Name", one.ReceiptId.ToString("D"),
                one.OperationId.ToString("D") }.All(field => compact.Contains(field)), "RECEIPT_FIELDS");
            // A second acknowledgement of the same sale must not queue another print, so the text
            // count stays at 1.
            Acknowledge(first, s);
            Require(await queue.PrintNext() == "EMPTY" && fake.Texts.Count == 1, "ACK_REPLAY_MUST_NOT_PRINT");
            var second = Sale("QA-RECEIPT-2", catalogProduct);
            var two = builder.Create(second);
            s.Commit(second, two);
            Acknowledge(second, s);
            fake.Outcome = Task.FromResult(ReceiptSubmission.Unavailable);
            Require(await queue.PrintNext() == "UNAVAILABLE", "PRINTER_UNAVAILABLE");
            // After an unavailable result the queue reports review instead of retrying on its own.
            Require(await queue.PrintNext() == "REVIEW_REQUIRED", "NO_AUTO_RETRY_UNAVAILABLE");
            fake.Outcome = Task.FromResult(ReceiptSubmission.Submitted);
            // The fake records text even for the unavailable attempt, so this copy is the third
            // text and must carry the copy label.
            Require(await queue.Reprint(two.OperationId, "Verified no paper output") == "SUBMITTED" &&
                    fake.Texts.Last().StartsWith("MÁSOLAT — TESZT"), "CONTROLLED_REPRINT");
            var third = Sale("QA-RECEIPT-3", catalogProduct);
            var three = builder.Create(third);
            s.Commit(third, three);
            Acknowledge(third, s);
            // Asynchronous continuations stop SetResult from running the queue's continuation
            // inline on this thread.
            var held = new TaskCompletionSource<ReceiptSubmission>(TaskCreationOptions.RunContinuationsAsynchronously);
            fake.Outcome = held.Task;
            Require(await queue.PrintNext() == "TIMEOUT_UNKNOWN", "PRINT_TIMEOUT");
            Require(await queue.Reprint(three.OperationId, "Check printer") == "BUSY_UNKNOWN", "IN_FLIGHT_COPY_BLOCKED");
            // Completing the held submission after the timeout must not lead to a new print.
            held.SetResult(ReceiptSubmission.Submitted);
            Require(await queue.PrintNext() == "REVIEW_REQUIRED", "LATE_SUCCESS_MUST_NOT_REPRINT");
            var fourth = Sale("QA-RECEIPT-4", catalogProduct);
            var four = builder.Create(fourth);
            s.Commit(fourth, four);
            Acknowledge(fourth, s);
            // A PRINTING attempt row inserted directly mimics a crash mid-print. A fresh queue
            // must leave it for review, so the text count stays at the 4 already recorded.
            s.Exec("INSERT INTO tester_print_attempts VALUES($id,$op,'ORIGINAL','PRINTING',NULL,'2026-01-01')",
                ("$id", Guid.NewGuid().ToString("D")), ("$op", four.OperationId.ToString("D")));
            var recovered = new TesterReceiptQueue(path, context, fake, TimeSpan.FromMilliseconds(50));
            Require(await recovered.PrintNext() == "REVIEW_REQUIRED" && fake.Texts.Count == 4, "INTERRUPTED_CLAIM_NOT_REPRINTED");
            // Audit totals: two SUBMITTED (first print and the copy), one timeout and one
            // unavailable. The four sales and four movements show that printing did not alter sale
            // data.
            Require(Convert.ToInt32(s.Scalar("SELECT count(*) FROM tester_print_attempts WHERE state='SUBMITTED'")) == 2 &&
                    Convert.ToInt32(s.Scalar("SELECT count(*) FROM tester_print_attempts WHERE state='TIMEOUT_UNKNOWN'")) == 1 &&
                    Convert.ToInt32(s.Scalar("SELECT count(*) FROM tester_print_attempts WHERE state='UNAVAILABLE'")) == 1 &&
                    s.Count("sales") == 4 && s.Count("movements") == 4, "PRINT_AUDIT_NO_SALE_EFFECT");
            File.WriteAllText(Path.Combine(CandidatePaths.Root, "tester-receipt-contract-evidence.json"),
                JsonSerializer.Serialize(new { result = "PASS", evidence = "IN_PROCESS_FAKE_ONLY",
                    checked_behaviour = new[] { "receipt fields with VAT and DRS", "no print before ACK", "successful print after DB reopen", "duplicate ACK suppressed", "unavailable stays unsubmitted", "timeout stays unknown", "explicit labeled reprint", "interrupted claim preserved" },
                    submitted_receipt_text_count = fake.Texts.Count }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception exception) { Smoke.Event("TESTER_RECEIPT_CONTRACT_FAILED", exception.ToString()); return 74; }
    }
    /// <summary>
    /// Throws InvalidDataException carrying the reason, which the catch in Run logs.
    /// </summary>
    private static void Require(bool valid, string reason) { if (!valid) throw new InvalidDataException(reason); }
    /// <summary>
    /// Builds a sale that passes checkout: 2 × 250 plus a DRS line of 2 × 75 gives 650, paid with
    /// 1000 for 350 change.
    /// </summary>
    private static SaleRecord Sale(string id, Product product) => new()
    { Id = id, CreatedAt = DateTime.UtcNow, PaymentMethod = "Készpénz", Total = 650, CashReceived = 1000, Change = 350,
      Lines = new[] { new CartLine { Ean = product.Ean, Name = product.Name, Quantity = 2, OriginalPrice = 250 },
        new CartLine { Ean = "QA-DRS", Name = "DRS", IsDrs = true, Quantity = 2, OriginalPrice = 75 } }.ToList() };
    /// <summary>
    /// Marks the sale acknowledged in both the delivery table and the outbox, which is the
    /// precondition for the queue to print it.
    /// </summary>
    private static void Acknowledge(SaleRecord sale, QaStore store) => store.Exec("UPDATE tester_delivery SET status='ACKED',cursor=41 WHERE sale_id=$id; UPDATE outbox SET state='ACKED' WHERE sale_id=$id", ("$id", sale.Id));
    /// <summary>
    /// Records every submitted text before returning the configured outcome, so unavailable and
    /// pending submissions are counted in Texts too.
    /// </summary>
    private sealed class FakePrinter : ITesterReceiptPrinter
    {
        internal List<string> Texts { get; } = [];
        internal Task<ReceiptSubmission> Outcome { get; set; } = Task.FromResult(ReceiptSubmission.Submitted);
        public Task<ReceiptSubmission> Submit(Guid attempt, string text) { Texts.Add(text); return Outcome; }
    }
}
