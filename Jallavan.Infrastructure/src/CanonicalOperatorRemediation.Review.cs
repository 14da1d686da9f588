using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// The operator's review of held sales: reads the device's blocked cash sales from the business
/// store, then dry-runs or applies the abandonment of one selected sale through the checked
/// remediation path above.
/// </summary>
public sealed partial class CanonicalOperatorRemediation
{
    /// <summary>A read returns at most this many rows; the caller pages on after the last SaleId.</summary>
    private const int CandidatePageSize = 5000;

    /// <summary>
    /// Cash sales of this device that occurred between fromUtc and toUtc, ordered by SaleId and
    /// starting after the continuation SaleId when one is given. A sale is on hold when both it and
    /// its outbox entry have failed, the state in which it may be abandoned.
    /// </summary>
    public async Task<List<BlockedSale>> LoadStartupFenceCandidatesAsync(string fromUtc, string toUtc, int limit,
        string? continuation = null, CancellationToken ct = default)
    {
        await operatorContext.RequireAsync("POS_REMEDIATION", ct);
        var result = new List<BlockedSale>();
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = saleCoordinator.BusinessPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT s.sale_id,s.sync_state,o.state,s.amount,c.created_at,d.observed_at,COALESCE(c.error_code,o.last_error_code),c.kind,c.state " +
            "FROM local_sales s JOIN outbox o ON o.operation_id=s.operation_id LEFT JOIN sync_conflicts c ON c.operation_id=s.operation_id " +
            "LEFT JOIN delivery_diagnostics d ON d.queue_id=o.id WHERE o.kind='CASH_SALE' " +
            "AND s.tenant_id=$tenant AND s.store_id=$store AND s.terminal_id=$terminal AND s.device_id=$device " +
            "AND julianday(s.occurred_at) BETWEEN julianday($from) AND julianday($to) AND ($after IS NULL OR s.sale_id>$after) " +
            "ORDER BY s.sale_id LIMIT $limit";
        command.Parameters.AddWithValue("$tenant", deviceScope.TenantId.ToString());
        command.Parameters.AddWithValue("$store", deviceScope.StoreId.ToString());
        command.Parameters.AddWithValue("$terminal", deviceScope.TerminalId.ToString());
        command.Parameters.AddWithValue("$device", deviceScope.DeviceId.ToString());
        command.Parameters.AddWithValue("$from", fromUtc);
        command.Parameters.AddWithValue("$to", toUtc);
        command.Parameters.AddWithValue("$after", continuation is null ? DBNull.Value : Guid.Parse(continuation).ToString());
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 0, CandidatePageSize));
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            DateTimeOffset? At(int i) => reader.IsDBNull(i) ? null : DateTimeOffset.Parse(reader.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var code = reader.IsDBNull(6) ? "" : reader.GetString(6);
            // The reason is the recorded code read by name (SCANNER_OFFLINE is ScannerOffline); an
            // open inventory conflict leaves the sale waiting on inventory.
            BlockReason? reason = Enum.TryParse<BlockReason>(code.Replace("_", ""), true, out var named) && !code.Any(char.IsDigit) ? named
                : !reader.IsDBNull(7) && reader.GetString(7) == "INVENTORY" && reader.GetString(8) == "OPEN" ? BlockReason.InventoryPending : null;
            result.Add(new BlockedSale(Guid.Parse(reader.GetString(0)),
                LocalSaleLifecycle.CanAbandon(reader.GetString(1), reader.GetString(2)) ? SalePolicyRules.TransactionOnHold : reader.GetString(2),
                At(4) ?? At(5), At(5) ?? At(4), reason, decimal.Parse(reader.GetString(3), CultureInfo.InvariantCulture)));
        }
        return result;
    }

    /// <summary>
    /// Dry-runs the abandonment of the request's target sale. Failed checks come back as Errors;
    /// authorization failures are thrown.
    /// </summary>
    public async Task<RemediationReviewDryRun> DryRunAsync(RemediationReviewRequest request, CancellationToken ct = default)
    {
        var (intent, errors) = await ReviewIntentAsync(request, ct);
        if (intent is null) return new(errors, []);
        try { return new(errors, await DryRunAsync([intent], new HashSet<Guid> { intent.Target.SaleId }, ct)); }
        catch (InvalidOperationException ex) { return new([.. errors, ex.Message], []); }
    }

    /// <summary>
    /// Abandons the request's target sale through ExecuteAsync (audited, with a fresh server proof)
    /// and returns its result with the server proof request ids recorded in the sale's audit.
    /// </summary>
    public async Task<RemediationReviewOutcome> ApplyAsync(RemediationReviewRequest request, CancellationToken ct = default)
    {
        var (intent, errors) = await ReviewIntentAsync(request, ct);
        if (intent is null || errors.Count > 0)
        {
            var failure = new InvalidOperationException(errors.FirstOrDefault() ?? "ABANDONMENT_TARGET_NOT_ON_HOLD");
            if (Guid.TryParse(request.TargetSaleId, out var saleId)) failure.Data["TargetSaleId"] = saleId;
            throw failure;
        }
        var results = await ExecuteAsync([intent], new HashSet<Guid> { intent.Target.SaleId }, ct);
        var proofs = new List<Guid>();
        var audit = await SaleAbandonmentCoordinator.ReadAuditAsync(saleCoordinator.BusinessPath, intent.Target.SaleId, ct);
        if (audit is not null)
        {
            using var document = JsonDocument.Parse(audit);
            if (document.RootElement.GetProperty("proof").TryGetProperty(nameof(SaleAbandonmentServerProof.ProofRequestId), out var id)
                && id.ValueKind == JsonValueKind.String) proofs.Add(id.GetGuid());
        }
        return new(results[0].Result, proofs);
    }

    /// <summary>
    /// The request must come from this device and credential; the operator session must be the one
    /// the intent was frozen under, and the target must still be a failed sale that may be abandoned.
    /// </summary>
    private async Task<(RemediationIntent? Intent, List<string> Errors)> ReviewIntentAsync(RemediationReviewRequest request, CancellationToken ct)
    {
        var actor = await operatorContext.RequireAsync("POS_REMEDIATION", ct);
        if (request.Scope.Device != deviceScope || request.Scope.CredentialId != deviceScope.CredentialId)
            throw new UnauthorizedAccessException("REMEDIATION_AUTHENTICATED_SCOPE_REQUIRED");
        var errors = new List<string>();
        if (actor.SessionVersion != request.ExpectedOperatorSessionVersion) errors.Add("OPERATOR_SESSION_CHANGED");
        var saleId = Guid.Parse(request.TargetSaleId);
        var target = (await LocalRemediationTargets.ReadAsync(saleCoordinator.BusinessPath, deviceScope, operatorContext, ct))
            .SingleOrDefault(t => t.SaleId == saleId);
        if (target is null) { errors.Add("ABANDONMENT_TARGET_NOT_ON_HOLD"); return (null, errors); }
        // A sale with an abandonment audit keeps the intent recorded there, so a retry keeps its
        // identity. Otherwise a dry run carries no request id and plans under the intent's frozen
        // operation id; each apply brings its own.
        return (await LocalRemediationTargets.PriorIntentAsync(saleCoordinator.BusinessPath, target, deviceScope, operatorContext, ct) ?? new RemediationIntent(request.RequestId == Guid.Empty ? request.Scope.OperationId : request.RequestId, target,
            request.Disposition, request.Reason, request.EvidenceReference,
            "Operator confirms no money was collected and no goods were delivered for the selected Sale."), errors);
    }
}

/// <summary>Why a held sale was blocked, named by the reason code its store recorded.</summary>
public enum BlockReason { ScannerOffline, InventoryPending, OtherPosActive }

/// <summary>The rules the operator's held-sale review applies.</summary>
public static class SalePolicyRules
{
    /// <summary>The block state of a sale that, with its outbox entry, failed and may be abandoned.</summary>
    public const string TransactionOnHold = "ON_HOLD";

    /// <summary>
    /// A sale counts as settled on hold only once it was blocked and last changed more than this
    /// long ago: the clock tolerance the abandonment proofs allow.
    /// </summary>
    public static double StartupFenceSkewMilliseconds => SaleAbandonmentProofValidation.ClockTolerance.TotalMilliseconds;
}

/// <summary>
/// Either one held sale as LoadStartupFenceCandidatesAsync reads it (SaleId to NetTotalAmount), or the
/// intent an operator freezes over an exact set of them (BatchId to ExpectedSaleSetVersion: the sale
/// ids, the operator session version and the summed net total).
/// </summary>
public sealed record BlockedSale
{
    public BlockedSale(Guid saleId, string blockState, DateTimeOffset? blockedAt, DateTimeOffset? stateChangedAt, BlockReason? blockReason, decimal netTotalAmount)
    {
        SaleId = saleId; BlockState = blockState; BlockedAt = blockedAt; StateChangedAt = stateChangedAt; BlockReason = blockReason; NetTotalAmount = netTotalAmount;
    }

    public BlockedSale(string batchId, RemediationReviewScope scope, IReadOnlyList<Guid> saleIds, long expectedOperatorSessionVersion, decimal expectedSaleSetVersion)
    {
        BatchId = batchId; Scope = scope; SaleIds = saleIds; ExpectedOperatorSessionVersion = expectedOperatorSessionVersion; ExpectedSaleSetVersion = expectedSaleSetVersion;
    }

    public Guid SaleId { get; init; }
    public string BlockState { get; init; } = "";
    public DateTimeOffset? BlockedAt { get; init; }
    public DateTimeOffset? StateChangedAt { get; init; }
    public BlockReason? BlockReason { get; init; }
    public decimal NetTotalAmount { get; init; }
    public string BatchId { get; init; } = "";
    public RemediationReviewScope? Scope { get; init; }
    public IReadOnlyList<Guid> SaleIds { get; init; } = [];
    public long ExpectedOperatorSessionVersion { get; init; }
    public decimal ExpectedSaleSetVersion { get; init; }
}

/// <summary>The frozen operation id of a review intent and the device and credential it belongs to.</summary>
public sealed record RemediationReviewScope(Guid OperationId, Guid CredentialId, DeviceScope? Device);

/// <summary>One selected sale of a frozen review intent, to dry-run (RequestId empty) or apply.</summary>
public sealed record RemediationReviewRequest(string BatchId, string TargetSaleId, RemediationReviewScope Scope,
    long ExpectedOperatorSessionVersion, decimal ExpectedSaleSetVersion, string Reason, string EvidenceReference,
    Guid RequestId, HistoricalSaleDisposition Disposition);

public sealed record RemediationReviewDryRun(IReadOnlyList<string> Errors, IReadOnlyList<SaleAbandonmentPlan> Plans);

public sealed record RemediationReviewOutcome(string Outcome, IReadOnlyList<Guid> ServerProofReceiptIds);
