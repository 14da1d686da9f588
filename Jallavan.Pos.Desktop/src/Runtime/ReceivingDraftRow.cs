/*
 * Holds an editable copy of one purchasing receiving line for display. The constructor and Apply
 * are the only writers, since every setter is private. Apply overwrites all eleven properties from
 * the given line, so refreshing a row replaces its identity, product data and quantities together.
 */
namespace Jallavan.Pos.Desktop.Runtime;

using Jallavan.Application;

public sealed class ReceivingDraftRow
{
    public ReceivingDraftRow(PurchasingReceivingLine line) => Apply(line);
    public Guid LineId { get; private set; }
    public Guid ProductId { get; private set; }
    public string Ean { get; private set; } = "";
    public string SupplierItemCode { get; private set; } = "";
    public string ProductName { get; private set; } = "";
    public string AmountUnit { get; private set; } = "";
    public decimal Ordered { get; private set; }
    public decimal PreviouslyReceived { get; private set; }
    public decimal ReceiveNow { get; private set; }
    public decimal? PurchaseCostBrutto { get; private set; }
    public bool Drs { get; private set; }
    /// <summary>
    /// Ean is copied from the line's Barcode. LineId is overwritten as well, so applying a
    /// different line silently repoints this row to it.
    /// </summary>
    public void Apply(PurchasingReceivingLine line) { LineId=line.LineId;ProductId=line.ProductId;Ean=line.Barcode;SupplierItemCode=line.SupplierItemCode;ProductName=line.ProductName;AmountUnit=line.AmountUnit;Ordered=line.Ordered;PreviouslyReceived=line.PreviouslyReceived;ReceiveNow=line.ReceiveNow;PurchaseCostBrutto=line.PurchaseCostBrutto;Drs=line.Drs; }
}
