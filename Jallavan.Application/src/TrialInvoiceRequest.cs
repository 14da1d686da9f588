/*
 * Checks a trial-cart invoice request without changing anything, and returns its trial source only
 * when every check passes. It runs the shared delivery rules, then checks the source's identity,
 * payment and currency, the due date, each line's ranges, the totals and cash rounding, and last
 * the optional buyer snapshot.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>Non-mutating validation of a trial invoice source.</summary>
public static class TrialInvoiceRequest
{
	/// <summary>Checks the delivery, the trial source, its lines and totals, and the buyer snapshot without mutating stock.</summary>
	public static InvoicePreviewSource Validate(InvoiceTestRequest request)
	{
		// No customer is passed, so only the request-level rules apply and the deleted-customer
		// and email checks are skipped.
		InvoiceDelivery.Validate(request);
		InvoicePreviewSource source = request.TrialSource ?? throw new ArgumentException("INVOICE_TEST_TRIAL_SOURCE_REQUIRED");
		if (request.Scenario != "TRIAL_CART" || request.SourceSaleId is not null || request.OperationId == Guid.Empty ||
			source.SaleId != request.OperationId || source.Payment != request.Payment ||
			source.Payment is not ("CASH" or "CARD" or "TRANSFER") || source.Currency != "HUF" || source.Lines is not { Length: > 0 and <= 400 } ||
			source.Total is < 0 or > 100_000_000 || source.Reference.Length > 80)
		{ throw new ArgumentException("INVOICE_TEST_TRIAL_SOURCE_INVALID"); }
		if (request.DueOn != source.DueOn)
		{ throw new ArgumentException("INVOICE_TRANSFER_DUE_DATE_INVALID"); }
		if ((source.Payment == "TRANSFER" && (source.DueOn is null || source.DueOn < source.SoldOn)) ||
			(source.Payment != "TRANSFER" && source.DueOn is not null))
		{ throw new ArgumentException("INVOICE_TRANSFER_DUE_DATE_INVALID"); }
		if (source.Lines.Any(static x =>
			x.Name.Length is < 1 or > 240 || x.Quantity is < 0.001m or > 1_000_000m || x.Unit.Length is < 1 or > 16 ||
			x.UnitPrice is < 0 or > 100_000_000m || x.Discount is < 0 or > 100))
		{ throw new ArgumentException("INVOICE_TEST_TRIAL_LINE_INVALID"); }
		decimal total = source.Lines.Sum(static x => x.Gross);
		// Cash totals round to the nearest 5 with halves going up, e.g. 1,232.50 / 5 = 246.5 → 247
		// → 1,235, so Rounding must be 2.50.
		decimal finalTotal = source.Payment == "CASH" ? 5m * decimal.Round(total / 5m, 0, MidpointRounding.AwayFromZero) : total;
		if (total < 0 || source.Total != finalTotal || source.Rounding != finalTotal - total)
		{ throw new ArgumentException("INVOICE_TEST_TRIAL_TOTAL_INVALID"); }
		PosCustomer? currentBuyer = request.BuyerSnapshot;
		if (currentBuyer is not null)
		{
			// A snapshot buyer must be new, with both versions zero and its id matching the
			// request's customer id.
			if (request.CustomerVersion != 0 || currentBuyer.Version != 0 || currentBuyer.Id != request.CustomerId)
			{ throw new ArgumentException("INVOICE_TEST_CUSTOMER_CHANGED"); }
			currentBuyer.Validate();
		}
		return source;
	}
}
