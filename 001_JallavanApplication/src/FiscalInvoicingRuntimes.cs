namespace Jallavan.Application;

/// <summary>
/// Drs defaults to false, so callers that omit it produce a line without that flag; a null TaxRate
/// is kept distinct from a zero rate, and a DRS line may omit it. Lines are written in pieces
/// ("db") at their gross unit price with any discount already applied.
/// </summary>
public sealed record InvoicePreviewLine(string Name, decimal Quantity, decimal Gross, decimal? TaxRate = null, bool Drs = false)
{
    [System.Text.Json.Serialization.JsonIgnore] public string Unit => "db";
    [System.Text.Json.Serialization.JsonIgnore] public decimal UnitPrice => Quantity == 0 ? 0 : Gross / Quantity;
    [System.Text.Json.Serialization.JsonIgnore] public decimal Discount => 0;
}

/// <summary>
/// DueOn is omitted from serialized JSON when null rather than written as null.
/// </summary>
public sealed record InvoicePreviewSource(Guid SaleId, string Reference, DateOnly SoldOn, string Payment, string Currency, decimal Total, decimal Rounding, InvoicePreviewLine[] Lines)
{ [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public DateOnly? DueOn { get; init; } }
