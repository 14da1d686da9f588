/*
 * Declares two immutable records: one carries the data for a single receiving line, and the other
 * wraps that line with tenant, draft, operation and actor details to form an add-line command.
 */
using System;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Only the two classifications, SourceLineKey and Provenance are required; every other field
/// defaults to null. Several values come in raw and normalized pairs.
/// </summary>
public sealed record ReceivingLineInput(
    ReceivingLineClassification RawClassification,
    ReceivingLineClassification Classification,
    string? SourceLineKey,
    ReceivingEvidenceProvenance Provenance,
    string? SupplierItemCodeRaw = null,
    string? SupplierItemCode = null,
    string? DescriptionRaw = null,
    string? Description = null,
    string? BarcodeRaw = null,
    string? Barcode = null,
    decimal? SupplierQuantity = null,
    string? SupplierUnit = null,
    decimal? PackageMultiplier = null,
    decimal? DocumentMerchandiseQuantity = null,
    decimal? AcceptedPhysicalQuantity = null,
    decimal? AcceptedSellableQuantity = null,
    decimal? NetUnit = null,
    decimal? NetTotal = null,
    decimal? VatRate = null,
    decimal? VatTotal = null,
    decimal? BruttoUnit = null,
    decimal? BruttoTotal = null,
    decimal? SuggestedRetailBrutto = null,
    bool? Drs = null,
    string? DiscrepancyReason = null);

/// <summary>
/// Nests exactly one ReceivingLineInput together with the caller's identity and role.
/// </summary>
public sealed record AddReceivingLineCommand(
    Guid TenantId,
    Guid DraftId,
    ReceivingLineInput Line,
    Guid OperationId,
    string Actor,
    PlatformRole ActorRole);
