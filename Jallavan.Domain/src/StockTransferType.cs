namespace Jallavan.Domain;

/// <summary>
/// A stock transfer moves stock from one store of the tenant to another.
/// </summary>
public enum StockTransferType { STORE_TO_STORE }
