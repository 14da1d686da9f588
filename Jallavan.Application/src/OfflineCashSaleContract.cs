using System.Text.Json;

namespace Jallavan.Application;

/// <summary>
/// The package of one cash-desk sale as the till commits it locally and later delivers it to the
/// central. CanonicalJson is the stored and hashed form; Parse reads it back.
/// </summary>
public sealed record OfflineCashSaleContract(
    int ContractVersion,
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    Guid CashSessionId,
    Guid SaleId,
    Guid PaymentId,
    Guid ReceiptId,
    Guid OperationId,
    string SaleNumber,
    string ReceiptNumber,
    string Currency,
    string Actor,
    DateTimeOffset OccurredAtUtc,
    decimal BaseMerchandiseTotal,
    decimal DiscountTotal,
    decimal MerchandisePayableTotal,
    decimal DrsTotal,
    decimal RoundingAdjustment,
    decimal FinalPayableTotal,
    IReadOnlyList<OfflineSaleLineContract> Lines,
    Guid? CartId,
    OfflineReceiptSnapshot? ReceiptSnapshot,
    string PaymentMethod,
    bool IsExchange = false)
{
    public Guid? InvoiceOperationId { get; init; }
    public DateOnly? TransferDueOn { get; init; }
    public InvoiceTestRequest? InvoiceIntent { get; init; }

    public string CanonicalJson() => JsonSerializer.Serialize(this);

    public static OfflineCashSaleContract Parse(string json) =>
        JsonSerializer.Deserialize<OfflineCashSaleContract>(json)
            ?? throw new InvalidOperationException("OFFLINE_SALE_PACKAGE_INVALID");
}
