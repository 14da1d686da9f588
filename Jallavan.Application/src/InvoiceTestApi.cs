/*
 * Defines the JSON records for a test invoice flow: a request carrying customer version, scenario
 * and payment, the resulting document with its state, numbers and totals, and a base64 PDF with
 * its SHA-256 value. Non-positional init properties are set by object initializers or by matching
 * JSON properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavan.Application;

/// <summary>
/// With two public constructors, System.Text.Json needs this marker to choose the nine-parameter
/// one when deserializing.
/// </summary>
[method: JsonConstructor]
public sealed record InvoiceTestRequest(
    Guid OperationId,
    Guid CustomerId,
    long CustomerVersion,
    string Scenario,
    string Payment,
    Guid? SourceSaleId = null,
    string? ReceiptReference = null,
    InvoicePreviewSource? TrialSource = null,
    PosCustomer? BuyerSnapshot = null)
{
    /// <summary>
    /// Passes null for TrialSource and BuyerSnapshot.
    /// </summary>
    public InvoiceTestRequest(
        Guid operationId,
        Guid customerId,
        long customerVersion,
        string scenario,
        string payment,
        Guid? sourceSaleId,
        string? receiptReference)
        : this(operationId, customerId, customerVersion, scenario, payment, sourceSaleId, receiptReference, null, null)
    {
    }

    /// <summary>
    /// Omitted from written JSON while null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IssuanceMode { get; init; }

    public string Delivery { get; init; } = "PRINT";

    public bool SaveBuyer { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? DueOn { get; init; }

    /// <summary>
    /// Yields only the first seven positional values, next to the record's own nine-value
    /// Deconstruct.
    /// </summary>
    public void Deconstruct(
        out Guid operationId,
        out Guid customerId,
        out long customerVersion,
        out string scenario,
        out string payment,
        out Guid? sourceSaleId,
        out string? receiptReference)
    {
        operationId = OperationId;
        customerId = CustomerId;
        customerVersion = CustomerVersion;
        scenario = Scenario;
        payment = Payment;
        sourceSaleId = SourceSaleId;
        receiptReference = ReceiptReference;
    }
}

public sealed record InvoiceTestDocument(
    Guid OperationId,
    PosCustomer Customer,
    string Scenario,
    string Payment,
    string State,
    decimal Total,
    string InvoiceNumber,
    string CancellationNumber,
    DateTimeOffset CreatedAtUtc,
    string? Error = null,
    int Attempts = 1,
    Guid? SourceSaleId = null,
    decimal Rounding = 0m)
{
    /// <summary>
    /// Stays PRINT unless an initializer or the JSON sets it.
    /// </summary>
    public string Delivery { get; init; } = "PRINT";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? DueOn { get; init; }
}

/// <summary>
/// Unless set, Mode is TEST_ONLY and Cancellation is false.
/// </summary>
public sealed record InvoiceTestPdf(
    string Number,
    string PdfBase64,
    string Sha256,
    bool Cancellation = false,
    string Mode = "TEST_ONLY");
