/*
 * Records that carry POS product data: a barcode owner pairing a product snapshot with its
 * binding, a product creation request, and the creation outcome.
 */
using System;
using System.Collections.Generic;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;
public sealed record PosBarcodeOwner(
    ProductEditorSnapshot Product,
    ProductBarcodeBinding Binding);

/// <summary>
/// Barcodes, DrsQuantityPerMerchandiseUnit and ProductId may be omitted, defaulting to null, zero
/// and null.
/// </summary>
public sealed record PosProductCreate(
    string Name,
    string Ean,
    string? PackageEan,
    decimal? PackageQuantity,
    decimal Amount,
    string Unit,
    decimal SellingPriceBrutto,
    decimal PurchaseCostBrutto,
    decimal TargetGrossMargin,
    Guid? TaxClassId,
    bool AgeRestricted,
    bool DrsApplicable,
    Guid? DrsConfigurationId,
    Guid? PrimaryCategoryId,
    decimal OpeningStock,
    bool WebshopEnabled,
    Guid OperationId,
    IReadOnlyList<ProductBarcodeBinding>? Barcodes = null,
    decimal DrsQuantityPerMerchandiseUnit = 0m,
    Guid? ProductId = null);

/// <summary>
/// Stock becomes the card's available quantity when projected.
/// </summary>
public sealed record PosProductCreateResult(
    ProductEditorSnapshot Product,
    string Ean,
    string? PackageEan,
    decimal? PackageQuantity,
    decimal Stock,
    string Status,
    bool WebshopEnabled,
    bool Replayed);
