namespace Jallavan.Application;

/// <summary>
/// Drs defaults to false, so callers that omit it produce a line without that flag; a null TaxRate
/// is kept distinct from a zero rate, and a DRS line may omit it. Unit and Discount (percent) are
/// those of the sale line the invoice line describes, "db" and 0 where it names none; Gross and
/// the gross unit price already have the discount applied.
/// </summary>
public sealed record InvoicePreviewLine(string Name, decimal Quantity, decimal Gross, decimal? TaxRate = null, bool Drs = false)
{
    public string Unit { get; init; } = "db";
    [System.Text.Json.Serialization.JsonIgnore] public decimal UnitPrice => Quantity == 0 ? 0 : Gross / Quantity;
    public decimal Discount { get; init; }
}

/// <summary>
/// DueOn is omitted from serialized JSON when null rather than written as null.
/// </summary>
public sealed record InvoicePreviewSource(Guid SaleId, string Reference, DateOnly SoldOn, string Payment, string Currency, decimal Total, decimal Rounding, InvoicePreviewLine[] Lines)
{ [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public DateOnly? DueOn { get; init; } }
