namespace Jallavan.Application;

/// <summary>
/// Drs defaults to false, so callers that omit it produce a line without that flag; a null TaxRate
/// is kept distinct from a zero rate.
/// </summary>
public sealed record InvoicePreviewLine(string Name, decimal Quantity, decimal Gross, decimal? TaxRate, bool Drs = false);

/// <summary>
/// DueOn is omitted from serialized JSON when null rather than written as null.
/// </summary>
public sealed record InvoicePreviewSource(Guid SaleId, string Reference, DateOnly SoldOn, string Payment, string Currency, decimal Total, decimal Rounding, InvoicePreviewLine[] Lines)
{ [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public DateOnly? DueOn { get; init; } }
