/*
 * Declares four positional records for local product edits, queued outbox entries, bootstrap
 * paging progress and outbox status; they only carry data and compare by value.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Update and Create are both nullable, and the trailing parameters default to null, so callers may
/// leave them out.
/// </summary>
public sealed record LocalProductMutation(
    Guid OperationId,
    string Kind,
    Guid ProductId,
    long BaseServerVersion,
    long LocalVersion,
    string[] ChangedFields,
    PosProductUpdate? Update,
    PosProductCreate? Create,
    string? ImagePath = null,
    ProductEditorSnapshot? BaseProjection = null,
    bool? BaseWebshopEnabled = null,
    string? EditorRequest = null,
    string? ExpectedImageHash = null);

public sealed record LocalProductOutboxItem(
    Guid OperationId,
    string Kind,
    Guid ProductId,
    string Payload,
    int RetryCount);

public sealed record LocalBootstrapCheckpoint(
    bool Exists,
    bool Complete,
    string? NextPageToken,
    string? ResumeCursor,
    int Processed,
    int Total);

/// <summary>
/// The time and error fields are nullable and hold null when there is no value.
/// </summary>
public sealed record LocalOutboxDiagnostics(
    int Pending,
    int Conflicts,
    DateTimeOffset? LastAcceptedUtc,
    DateTimeOffset? NextRetryUtc,
    string? LastError);
