namespace Jallavan.Application;

/// <summary>Quantity sold of one product.</summary>
public sealed record ProductSoldQuantity(Guid ProductId, decimal Quantity);

/// <summary>Period product sales as of a moment, with an optional error.</summary>
public sealed record PosProductSalesResult(
	string Period, DateTimeOffset AsOfUtc, ProductSoldQuantity[] Items, string? Error = null);

/// <summary>UTC bounds for dashboard periods in the store's fixed business zone.</summary>
public static class ProductSalesPeriod
{
	/// <summary>Start is null only for the explicitly named lifetime view.</summary>
	public static (DateTimeOffset? Since, DateTimeOffset Until) Bounds(string period, DateTimeOffset now)
	{
		TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Budapest");
		DateTime today = TimeZoneInfo.ConvertTime(now, zone).Date;
		// Weeks start on Monday: a Sunday goes back 6 days and a Wednesday 2.
		DateTime? local = period switch
		{
			"TODAY" => today,
			"WEEK" => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
			"MONTH" => new DateTime(today.Year, today.Month, 1),
			"ALL" => null,
			_ => throw new ArgumentException("PRODUCT_SALES_PERIOD_INVALID"),
		};
		// Local midnight is converted to UTC through the Budapest zone, so the offset follows
		// daylight saving; the end is always the given moment.
		return (local is null ? null : new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.Value, DateTimeKind.Unspecified), zone)), now);
	}
}
