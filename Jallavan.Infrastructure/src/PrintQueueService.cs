/*
 * Immutable records that carry the inputs for requesting, claiming and finishing a print job, plus
 * the results returned for a request and a claim.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Actor defaults to "operator" and Reason to null when the caller omits them.
/// </summary>
public sealed record RequestPrintCommand(
    Guid TenantId, Guid StoreId, Guid TerminalId, Guid ReceiptId,
    PrintJobType Type, Guid OperationId,
    string Actor = "operator", string? Reason = null);

public sealed record ClaimPrintCommand(
    Guid TenantId, Guid StoreId, Guid PrintJobId, string Claimant,
    Guid OperationId, TimeSpan Lease, Guid? PrinterTargetId = null);

public sealed record FinishPrintCommand(
    Guid TenantId, Guid StoreId, Guid PrintJobId, Guid PrintAttemptId,
    string Claimant, Guid OperationId, string? Error = null);

public sealed record PrintRequestResult(PrintJob Job, bool Replayed);
/// <summary>
/// UnavailableReason is null unless a value is passed explicitly.
/// </summary>
public sealed record PrintClaimResult(PrintJob Job, PrintAttempt Attempt, bool Claimed, bool Replayed, string? UnavailableReason = null);
