/*
 * Read-only snapshot of one stock transfer, pairing each store id with its name, plus status, who
 * acted, timestamps and its lines.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// SubmittedBy, DispatchedBy and DispatchedAt are nullable, so readers must handle their absence.
/// </summary>
public sealed record StockTransferView(
    Guid TransferId,
    long Version,
    string Reference,
    Guid SourceStoreId,
    string SourceStore,
    Guid DestinationStoreId,
    string DestinationStore,
    StockTransferStatus Status,
    string CreatedBy,
    string? SubmittedBy,
    string? DispatchedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DispatchedAt,
    IReadOnlyList<StockTransferLineView> Lines);
