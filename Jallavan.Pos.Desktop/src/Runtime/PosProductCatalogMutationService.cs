/*
 * Declares immutable records that carry a product edit request and the results of image
 * operations. They hold data only, with no behavior or shared state, and compare by value as
 * records do.
 */
namespace Jallavan.Pos.Desktop.Runtime;

using System;
using System.Collections.Generic;
using Jallavan.Application;

/// <summary>
/// Trailing members default to null or zero, so a caller can leave them out, while ExpectedVersion
/// and OperationId must always be given.
/// </summary>
public sealed record PosProductUpdate(
    string Name,
    decimal Amount,
    string Unit,
    decimal SellingPriceBrutto,
    bool AgeRestricted,
    bool DrsApplicable,
    Guid? DrsConfigurationId,
    Guid? PrimaryCategoryId,
    long ExpectedVersion,
    Guid OperationId,
    bool? WebshopEnabled = null,
    string? Ean = null,
    string? PackageEan = null,
    decimal? PackageQuantity = null,
    Guid? TaxClassId = null,
    decimal PurchaseCostBrutto = 0m,
    decimal TargetGrossMargin = 0m,
    decimal DrsQuantityPerMerchandiseUnit = 0m,
    IReadOnlyList<ProductBarcodeBinding>? Barcodes = null);

/// <summary>
/// ByteLength is a long, so image sizes above the int range still fit.
/// </summary>
public sealed record PosProductImageResult(
    Guid ProductId,
    string ImageReference,
    string Sha256,
    string MimeType,
    long ByteLength);

public sealed record PosImageState(
    Guid ProductId,
    string ImageReference);

public sealed record PosImageRemovalResult(
    Guid ProductId,
    string ImageReference,
    bool Replayed);
