/*
 * Prepares an invoice for a sale by reconciling the buyer with the central customer list, then
 * sending either a live payment preparation or a queued trial-cart request. Existing buyers are
 * checked for conflicts first, and new buyers in LIVE mode are created only when absent from the
 * list.
 */
using System.Text.Json;
using System.Windows;
using Jallavan.Application;
using Jallavan.M2;
using Jallavan.QaCheckout;

namespace DorleNix;

public partial class MainWindow : Window
{
    private async Task PrepareInvoiceAsync(PosCustomer customer, bool saveNew, SaleRecord sale, string delivery)
    {
        if (!saveNew)
        {
            var clean = (await central.centralQa.CustomersAsync(central.centralScope, "LIST")).Items.SingleOrDefault(x => x.Customer.Id == customer.Id) ?? throw new InvalidOperationException("CUSTOMER_LOCAL_CONFLICT");
            var server = customers.Items.Single(x => x.Customer.Id == customer.Id).Customer;
            // Conflict unless the sync error is null or a retry, every field apart from Version
            // and Email matches the server copy, and the stored email equals either the server's
            // or the requested one (&& binds before ||).
            if (clean.SyncError is not (null or "CUSTOMER_SYNC_RETRY") || clean.Customer with { Version = 0, Email = "" } != server with { Version = 0, Email = "" } || clean.Customer.Email != server.Email && clean.Customer.Email != customer.Email) throw new InvalidOperationException("CUSTOMER_LOCAL_CONFLICT");
            // Only an email difference is repaired, by saving the stored record with the requested
            // email.
            if (clean.Customer.Email != customer.Email)
            {
                var retried = await central.centralQa.CustomersAsync(central.centralScope, "SAVE", clean.Customer with { Email = customer.Email });
                clean = retried.Items.Single(x => x.Customer.Id == customer.Id);
            }
            // Pending records carry Version 0, so trial mode attaches the full customer.
            customer = clean.Pending ? clean.Customer with { Version = 0 } : clean.Customer;
        }
        if (cache.Config.Mode == "LIVE")
        {
            if (saveNew)
            {
                var savedRequest = await central.centralQa.CustomersAsync(central.centralScope, "LIST");
                var saved = savedRequest.Items.SingleOrDefault(x => x.Customer.Id == customer.Id);
                if (saved is null)
                {
                    var created = await central.centralQa.CustomersAsync(central.centralScope, "SAVE", customer);
                    saved = created.Items.Single(x => x.Customer.Id == customer.Id);
                }
                // Version is ignored and both sides are normalized, so only real field differences
                // count as conflicts.
                if ((saved.Customer with { Version = 0 }).Normalize() != (customer with { Version = 0 }).Normalize()) throw new InvalidOperationException("CUSTOMER_LOCAL_CONFLICT");
                customer = saved.Pending ? saved.Customer with { Version = 0 } : saved.Customer;
            }
            // InvoiceTestOperationId must be set, or .Value throws; any method other than the two
            // named ones maps to CASH.
            var request = new InvoiceTestRequest(sale.InvoiceTestOperationId!.Value, customer.Id, customer.Version, "PAYMENT", sale.PaymentMethod == "Átutalás" ? "TRANSFER" : sale.PaymentMethod == "Bankkártya" ? "CARD" : "CASH", null, sale.Id, null, customer) { Delivery = delivery, DueOn = sale.InvoiceDueOn, IssuanceMode = "LIVE" };
            await central.centralQa.InvoiceTestsAsync(central.centralScope, "PREPARE_PAYMENT", request, customer);
        }
        else
        {
            // The customer payload is sent only when Version is 0, meaning unsaved or pending.
            var request = new InvoiceTestRequest(sale.InvoiceTestOperationId!.Value, customer.Id, customer.Version, "TRIAL_CART", sale.PaymentMethod == "Átutalás" ? "TRANSFER" : sale.PaymentMethod == "Bankkártya" ? "CARD" : "CASH", null, null, null, customer.Version == 0 ? customer : null) { Delivery = delivery, SaveBuyer = saveNew, DueOn = sale.InvoiceDueOn };
            await central.centralQa.InvoiceTestsAsync(central.centralScope, "QUEUE_TRIAL_CART", request, customer, submission: central.centralSales.TrialSubmission(sale, request.OperationId));
        }
    }
}
