using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Expected cash breakdown for a session.
/// </summary>
/// <param name="OpeningFloat">Opening float amount.</param>
/// <param name="CashSales">Total cash sales.</param>
/// <param name="CashCustomerPayments">Total cash customer payments.</param>
/// <param name="CashRefunds">Total cash refunds.</param>
/// <param name="CashIn">Other cash in movements.</param>
/// <param name="CashOut">Other cash out movements.</param>
/// <param name="ExpectedCash">Total expected cash in drawer.</param>
/// <param name="Currency">Expected cash currency.</param>
public sealed record CashExpectedBreakdown(
    decimal OpeningFloat,
    decimal CashSales,
    decimal CashCustomerPayments,
    decimal CashRefunds,
    decimal CashIn,
    decimal CashOut,
    decimal ExpectedCash,
    string Currency);

/// <summary>
/// A read-only snapshot of a cash session and its related data.
/// </summary>
/// <param name="Session">The cash session.</param>
/// <param name="Breakdown">Expected cash breakdown.</param>
/// <param name="Movements">Cash movements in the session.</param>
/// <param name="FinancialVisible">Whether the client can view financial details.</param>
public sealed record CashSessionSnapshot(
    CashSession Session,
    CashExpectedBreakdown Breakdown,
    IReadOnlyList<CashMovement> Movements,
    bool FinancialVisible = true);

/// <summary>
/// Result of a cash session command, including idempotency status.
/// </summary>
/// <param name="Session">The affected cash session.</param>
/// <param name="Replayed">True if this was an idempotent replay.</param>
/// <param name="Breakdown">Cash breakdown snapshot.</param>
public sealed record CashSessionCommandResult(
    CashSession Session,
    bool Replayed,
    CashExpectedBreakdown Breakdown);

/// <summary>
/// Command for approving a cash variance.
/// </summary>
/// <param name="TenantId">Tenant identifier.</param>
/// <param name="StoreId">Store identifier.</param>
/// <param name="TerminalId">Terminal identifier.</param>
/// <param name="SessionId">Session identifier.</param>
/// <param name="OperationId">Operation identifier for idempotency.</param>
/// <param name="Actor">User actor performing the approval.</param>
/// <param name="ExpectedVersion">Optimistic concurrency version check.</param>
public sealed record ApproveCashVarianceCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid SessionId,
    Guid OperationId,
    CashActor Actor,
    long ExpectedVersion);
