using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;
using Jallavan.Application;
using Jallavan.Pos.Desktop;

namespace DorleNix;

/// <summary>Where the exact-12 canonical batch goes, and the device secret that authorises it.</summary>
internal static class CentralClientInfo
{
    internal static string CentralBaseUrl => PosOperationalPaths.CentralUri(PosReleaseIdentity.Current).ToString();
    internal static string PosDeviceSecret => PosAccount.Device.DeviceSecret;
}

/// <summary>
/// The exact-12 abandonment as one canonical command: the frozen JSON the operator reviews, its
/// SHA-256 hash, and (once authorised) the device's HMAC over that hash. A prepared command is
/// valid for 15 minutes.
/// </summary>
internal sealed record CartruleCanonicalBatchCommand(string CommandJson, string CommandHash, DateTime ExpiresAt, string? Signature = null)
{
    internal static readonly TimeSpan Validity = TimeSpan.FromMinutes(15);

    internal static CartruleCanonicalBatchCommand Build(Guid companyId, Guid deviceId, string secret, DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(secret)) throw new InvalidOperationException("POS_DEVICE_SECRET_REQUIRED");
        var expires = utcNow + Validity;
        var json = JsonSerializer.Serialize(new
        {
            operation = "CANONICAL_ABANDON_EXACT_12",
            schemaVersion = "1",
            batchId = Exact12RecoveryPolicy.BatchId,
            companyId,
            deviceId,
            sales = Exact12RecoveryPolicy.SaleIds.Order().ToArray(),
            createdAtUtc = utcNow.ToString("O"),
            expiresAtUtc = expires.ToString("O"),
        });
        return new(json, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json))), expires);
    }

    /// <summary>Signs the reviewed hash for this company, device and store with the device secret.</summary>
    internal static CartruleCanonicalBatchCommand SignAuthorised(CartruleCanonicalBatchCommand plan, Guid companyId, Guid deviceId, Guid storeId, string secret)
    {
        var message = Encoding.UTF8.GetBytes($"{plan.CommandHash}|{companyId:D}|{deviceId:D}|{storeId:D}");
        return plan with { Signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), message)) };
    }

    internal static object SerializeSigned(CartruleCanonicalBatchCommand plan) => new
    {
        commandJson = plan.CommandJson,
        commandHash = plan.CommandHash,
        signature = plan.Signature ?? throw new InvalidOperationException("CANONICAL_BATCH_NOT_AUTHORISED"),
        expiresAtUtc = plan.ExpiresAt.ToString("O"),
    };
}

internal static partial class Exact12RecoveryPolicy
{
    /// <summary>A prepared proof stops being confirmable 15 seconds before it expires.</summary>
    internal static bool ExactPlanExpired(CartruleCanonicalBatchCommand plan) => plan.ExpiresAt - DateTime.UtcNow < TimeSpan.FromSeconds(15);

    /// <summary>Confirm stays allowed only for the exact device, a locked review, the attestation and both texts.</summary>
    internal static bool StaysAllowed(DeviceScope device, bool locked, bool attested, string reason, string evidence) =>
        Applies(device) && locked && attested && !string.IsNullOrWhiteSpace(reason) && !string.IsNullOrWhiteSpace(evidence);
}

internal sealed partial class RecoveryViewport
{
    private StackPanel? proof;

    /// <summary>Once locked, the shown proof can no longer be cleared or extended.</summary>
    internal bool IsLocked { get; set; }

    internal void Clear()
    {
        if (IsLocked) throw new InvalidOperationException("RECOVERY_VIEWPORT_LOCKED");
        proof?.Children.Clear();
    }

    internal void AppendLine(string text)
    {
        if (IsLocked) throw new InvalidOperationException("RECOVERY_VIEWPORT_LOCKED");
        if (proof is null)
        {
            proof = new StackPanel();
            ((Panel)Summary.Content).Children.Add(proof);
        }
        proof.Children.Add(new TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas") });
    }
}

internal sealed partial class RecoveryInteractionDiagnostics
{
    internal double PrepareMilliseconds { get; set; }

    internal void RecordCompletion(bool success, int statusCode, string transactionHash, double milliseconds) =>
        sink(JsonSerializer.Serialize(new { timelineId, attemptId, stage = "Completion", success, statusCode, transactionHash, milliseconds, prepareMilliseconds = PrepareMilliseconds, atMilliseconds = clock.Elapsed.TotalMilliseconds }));
}

/// <summary>Safe operator-action failures, appended to the local startup audit.</summary>
internal static class TesterLocalDiagnostics
{
    internal static void Append(string code, Exception error) => TesterStartupAudit.Write("operator-diagnostic", code, error.GetType().Name);
}
