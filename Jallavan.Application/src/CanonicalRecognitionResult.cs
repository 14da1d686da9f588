/*
 * Immutable record for one recognized supplier document: a schema version and supplier text,
 * optional header fields, and its recognized lines.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Record equality compares Lines by reference, so equal line contents in different lists do not
/// make two results equal.
/// </summary>
public sealed record CanonicalRecognitionResult(
    string SchemaVersion,
    string SupplierText,
    string? SupplierTaxIdentifier,
    ReceivingDocumentType? DocumentType,
    string? DocumentReference,
    DateOnly? DocumentDate,
    string? Currency,
    IReadOnlyList<CanonicalRecognizedLine> Lines,
    string? CanonicalEvidence);
