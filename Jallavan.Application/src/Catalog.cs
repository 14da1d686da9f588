/*
 * Immutable records for catalog seed data: one source row, a candidate that can group several rows
 * under one hash, and a rejected row.
 */
using System.Collections.Generic;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// The nullable flags keep a third state beside true and false.
/// </summary>
public sealed record CatalogSeedRow(
    int SourceRow,
    string Barcode,
    string RawSourceName,
    string Name,
    decimal Amount,
    string Unit,
    string Brand,
    string Manufacturer,
    bool? DrsSuggested,
    bool? AgeRestrictionSuggested,
    string SourceClassification,
    string NormalizedRecordHash);

public sealed record CatalogSeedCandidate(
    string NormalizedRecordHash,
    string Barcode,
    IReadOnlyList<string> RawSourceNames,
    string Name,
    decimal Amount,
    string Unit,
    string Brand,
    string Manufacturer,
    bool? DrsSuggested,
    bool? AgeRestrictionSuggested,
    string SourceClassification,
    IReadOnlyList<int> SourceRows,
    SeedConflictState ConflictState);

/// <summary>
/// RawBarcode and RawName default to empty strings, so callers may omit them.
/// </summary>
public sealed record CatalogRejectedRow(
    int SourceRow,
    string Code,
    string Detail,
    string RawBarcode = "",
    string RawName = "");
