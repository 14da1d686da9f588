/*
 * Records carrying a product conflict between local and tenant data: a conflict entry with
 * optional per-field value pairs and a display summary, the context gathered to reconcile it, and
 * the chosen disposition with its fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record LocalProductConflictField(string Field, string LocalValue, string TenantValue);

public sealed record LocalProductConflict(
    Guid OperationId,
    Guid ProductId,
    string ErrorCode,
    DateTimeOffset CreatedAtUtc,
    string ProductName = "",
    string? Ean = null,
    IReadOnlyList<LocalProductConflictField>? Fields = null,
    long LocalVersion = 0,
    long? TenantVersion = null)
{
    /// <summary>
    /// The first line shows ProductName, or ProductId when the name is blank or whitespace, then
    /// the EAN or a dash. One line per field follows, or just ErrorCode when Fields is null or
    /// empty.
    /// </summary>
    public string DisplaySummary =>
        $"{(string.IsNullOrWhiteSpace(ProductName) ? ProductId.ToString() : ProductName)} | EAN {Ean ?? "—"}" +
        (Fields is { Count: > 0 } ? "\n" + string.Join("\n", Fields.Select(x => $"{x.Field}: Local = {x.LocalValue} | Tenant = {x.TenantValue}")) : $"\n{ErrorCode}");
}

public sealed record LocalProductConflictContext(
    Guid ProductId,
    Jallavan.Application.ProductEditorSnapshot Local,
    bool LocalWebshopEnabled,
    long ServerVersion,
    long LocalVersion,
    IReadOnlyList<LocalProductMutation> Chain,
    string[] AffectedFields);

public sealed record LocalProductConflictReconciliation(
    Guid ProductId,
    LocalProductConflictDisposition Disposition,
    string[] Fields,
    Guid? RebasedOperationId = null);
