/*
 * Decides whether an actor may perform a named cash capability, using only its role. The decision
 * never looks at the tenant or store. The shared singleton exposes this as a throwing check and as
 * a boolean check, and both call the same static switch. Command records carry the inputs for
 * opening a session, posting a movement and confirming a count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Domain;

namespace Jallavan.Application;
public sealed record CashActor(string Reference, PlatformRole Role);
public sealed class DefaultCashOperationalAuthorization : ICashOperationalAuthorization {
    public static DefaultCashOperationalAuthorization Instance { get; } = new();
    public Task RequireAsync(Guid tenantId, Guid storeId, string capability, CashActor actor, CancellationToken ct = default) {
        ct.ThrowIfCancellationRequested();
        // Example: a denied "CASH_OUT" throws with the message "CASH_OUT_REQUIRED".
        if (!Granted(capability, actor.Role)) throw new UnauthorizedAccessException(capability + "_REQUIRED");
        return Task.CompletedTask;
    }
    public Task<bool> IsGrantedAsync(Guid tenantId, Guid storeId, string capability, CashActor actor, CancellationToken ct = default) {
        ct.ThrowIfCancellationRequested(); return Task.FromResult(Granted(capability, actor.Role));
    }
    /// <summary>
    /// Roles are compared by numeric value; capability names must match exactly, and any other
    /// string is denied.
    /// </summary>
    public static bool Granted(string capability, PlatformRole role) => capability switch {
        "SHIFT_OPEN" or "SHIFT_COUNT" or "SHIFT_CLOSE" or "CASH_IN" => (int)role >= 0,
        "CASH_OUT" or "VARIANCE_APPROVE" or "FINANCIAL_VIEW" => (int)role >= 1, _ => false };
}
public sealed record OpenCashSessionCommand(Guid TenantId, Guid StoreId, Guid TerminalId, decimal OpeningFloat, string Currency, Guid OperationId, CashActor Actor);
public sealed record PostCashMovementCommand(Guid TenantId, Guid StoreId, Guid TerminalId, Guid SessionId, CashMovementType Type, decimal Amount, string Reason, Guid OperationId, CashActor Actor, long ExpectedVersion);
public sealed record ConfirmCashCountCommand(Guid TenantId, Guid StoreId, Guid TerminalId, Guid SessionId, decimal CountedCash, string VarianceReason, Guid OperationId, CashActor Actor, long ExpectedVersion);
