using System.Net.Mail;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Validates the public request/customer combination before a trial or proof.</summary>
public static class InvoiceDelivery
{
	/// <summary>True only when the customer has one address in normalized form.</summary>
	public static bool HasEmail(PosCustomer? customer) =>
		customer is not null && customer.Email.Length > 0 && MailAddress.TryCreate(customer.Email, out MailAddress? address) && address.Address == customer.Email;

	/// <summary>Validates one request, reloaded customer, buyer saving, and delivery channel.</summary>
	public static void Validate(InvoiceTestRequest request, PosCustomer? customer = null)
	{
		// Transfers and due dates are allowed only in trial carts or live payments.
		if (request.Scenario != "TRIAL_CART" &&
			(request.Scenario != "PAYMENT" || request.IssuanceMode != "LIVE") && (request.Payment == "TRANSFER" || request.DueOn is not null))
		{ throw new ArgumentException("INVOICE_TRANSFER_TRIAL_ONLY"); }
		// A deleted customer fails before delivery is checked, whatever the channel.
		if (customer?.IsDeleted == true) { throw new InvalidOperationException("CUSTOMER_DELETED"); }
		// Saving the buyer needs a trial cart with a buyer snapshot.
		if (request.Delivery is not ("PRINT" or "EMAIL") || request.SaveBuyer && (request.Scenario != "TRIAL_CART" || request.BuyerSnapshot is null))
		{ throw new ArgumentException("INVOICE_DELIVERY_INVALID"); }
		// E-mail delivery is checked against a customer only when one is passed in.
		if (request.Delivery == "EMAIL" && customer is not null && !HasEmail(customer))
		{ throw new ArgumentException("INVOICE_EMAIL_REQUIRED"); }
	}
}
