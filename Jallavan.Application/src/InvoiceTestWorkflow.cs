using System.Text.Json.Serialization;

namespace Jallavan.Application;

/// <summary>Semi-automatic public invoice test switches; defaults are intentionally inert.</summary>
[method: JsonConstructor]
    public sealed record InvoiceTestConfig(
    bool Enabled,
    string Mode = "TEST_ONLY",
    bool CartTrialEnabled = false)
{
    /// <summary>Historical source-compatible one-hour test constructor.</summary>
    public InvoiceTestConfig(bool enabled, string mode) : this(enabled, mode, false) {}

    /// <summary>Historical source-compatible two-value deconstruction.</summary>
    public void Deconstruct(out bool enabled, out string mode) => (enabled, mode) = (Enabled, Mode);

    /// <summary>Allows the public live-transfer test flow to call AP.</summary>
    public bool LiveTransferEnabled { get; init; }

    /// <summary>Public shutdown switch for the no-live SDK-backed PDF endpoint.</summary>
    public bool DeliveryEnabled { get; init; }
}

/// <summary>Atomically persisted local test-request fields.</summary>
[method: JsonConstructor]
public sealed record InvoiceTestLocalRequest(InvoiceTestRequest Request, PosCustomer Customer, string State = "QUEUED", string? Error = null, string? TrialBasketFingerprint = null)
{
    /// <summary>Historical source-compatible constructor without a trial basket fingerprint.</summary>
    public InvoiceTestLocalRequest(InvoiceTestRequest request, PosCustomer customer, string state, string? error) : this(request, customer, state, error, null) {}

    /// <summary>Historical source-compatible four-value deconstruction.</summary>
    public void Deconstruct(out InvoiceTestRequest request, out PosCustomer customer, out string state, out string? error)
        => (request, customer, state, error) = (Request, Customer, State, Error);
}

/// <summary>Read/coordinate outcome before provider delivery.</summary>
public sealed record InvoiceTestLocalResult(InvoiceTestConfig Config, InvoiceTestDocument[] Documents, InvoiceTestLocalRequest[] Pending, string? Error = null, InvoiceTestPdf? Pdf = null, string? PdfPath = null, Guid[]? AutoPrint = null, bool PrintClaimed = false)
{
    /// <summary>Local commercial receivables projected for library visibility.</summary>
    public InvoiceReceivable[] Receivables { get; init; } = [];

    /// <summary>Deterministic commercial financial aggregate for the same receivable search.</summary>
    public InvoicePaymentOverview Overview { get; init; } = default!;
}

/// <summary>Source-built provider result without serializing secret request content.</summary>
public sealed record TestInvoiceProviderDocument(string Number, byte[] Pdf, decimal? GrossTotal = null);

/// <summary>Outbound adapter boundary for disposable- and closed-ledger live tests.</summary>
public interface ITestInvoiceProvider
{
    /// <summary>Creates exactly one external document for the source.</summary>
    Task<TestInvoiceProviderDocument> CreateAsync(InvoicePreviewSource source, PosCustomer customer, string externalId, CancellationToken ct);

    /// <summary>Cancels exactly the document identified by internal number and deterministic external id.</summary>
    Task<TestInvoiceProviderDocument> CancelAsync(string invoiceNumber, string externalId, CancellationToken ct);

    /// <summary>Reconstructs a created document identity/PDF by deterministic external id after an uncertain provider result.</summary>
    Task<TestInvoiceProviderDocument> FindAsync(string externalId, CancellationToken ct);

    /// <summary>Creates a document with the operator's editable recipient and no autonomous delivery claim.</summary>
    public Task<TestInvoiceProviderDocument> CreateAsync(InvoicePreviewSource source, PosCustomer customer, string externalId, bool sendEmail, CancellationToken ct)
        => sendEmail ? throw new InvalidOperationException("INVOICE_EMAIL_NOT_SUPPORTED") : CreateAsync(source, customer, externalId, ct);
}

/// <summary>Deterministic, content-addressed retail fixtures for the trace-only provider.</summary>
public static class InvoiceTestScenarios
{
    /// <summary>Builds one provider payload without exposing inventory or POS state.</summary>
    public static InvoicePreviewSource Build(Guid operation, string scenario, string payment, DateOnly day)
    {
        // Both checks run before the scenario lookup, so an empty operation or an unsupported
        // payment is reported as INVOICE_TEST_INVALID_REQUEST even when the scenario name is also
        // unknown. Payment matching is case-sensitive: only "CASH" and "CARD" pass.
        if (operation == Guid.Empty || payment is not ("CASH" or "CARD")) throw new ArgumentException("INVOICE_TEST_INVALID_REQUEST");
        // Each scenario maps to a fixed set of lines, so the same inputs always give the same
        // payload. Returned goods use a negative quantity and negative amount, and any unlisted
        // scenario name throws.
        InvoicePreviewLine[] lines = scenario switch
        {
            "BASIC_1270" => [new("JALLAVAN teszt termék", 1, 1270, 0.27m, false)],
            "DISCOUNT_DRS" => [new("Teszt üdítő - 10% kedvezmény után", 1, 396, 0.27m), new("DRS visszaváltási díj - egyutas", 1, 50, Drs: true)],
            "MIXED_RETURN" => [new("Teszt visszáru", -1, -1000, 0.27m), new("Teszt új termék", 2, 2540, 0.27m), new("DRS visszaváltási díj - egyutas", 2, 100, Drs: true)],
            "PACK_12" => [new("Teszt gyűjtő - 12 darab", 12, 5280, 0.27m), new("DRS visszaváltási díj - egyutas", 12, 600, Drs: true)],
            "ZERO_EXCHANGE" => [new("Teszt csere - új termék", 1, 100, 0.27m), new("Teszt csere - visszáru", -1, -100, 0.27m)],
            _ => throw new ArgumentException("INVOICE_TEST_SCENARIO_INVALID")
        };
        // This unrounded sum is kept so the rounding adjustment can be stored next to the payable
        // total.
        decimal gross = lines.Sum(x => x.Gross);
        // Only cash is rounded, to the nearest 5 forint, and ties go away from zero. For example,
        // 446 gives 445, 447.5 gives 450, and -447.5 gives -450. Card payments keep the exact
        // gross.
        decimal rounded = payment == "CASH" ? 5 * decimal.Round(gross / 5, 0, MidpointRounding.AwayFromZero) : gross;
        // The external id comes only from the operation Guid in "N" format, which is 32 hex digits
        // without hyphens. A retried operation therefore produces the same id that the provider's
        // find and cancel calls look up. The adjustment is rounded minus gross, so it is negative
        // when the total is rounded down (446 gives -1) and always zero for card.
        return new(operation, "VTEST-" + operation.ToString("N"), day, payment, "HUF", rounded, rounded - gross, lines);
    }
}
