/*
 * Delivers one queued offline operation to the central sync push endpoint and turns the HTTP
 * status and JSON reply into a delivery disposition. An access token is fetched first, and without
 * one nothing is sent. The request carries the item's operation id, a schema name chosen from its
 * kind, the raw payload and the current checkpoint cursor. Status codes that decide the outcome
 * alone are checked before the body is read. Only string fields of the reply are used, and an
 * APPLIED or REPLAYED reply is trusted only once its echoed id and cursor check out.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public sealed class HttpOfflineSyncTransport : IOfflineSyncTransport
{
    private readonly HttpClient client;
    private readonly ICentralAccessTokenSource tokens;
    private readonly ICentralCheckpointSource checkpoints;

    public HttpOfflineSyncTransport(HttpClient client, ICentralAccessTokenSource tokens, ICentralCheckpointSource checkpoints)
    {
        this.client = client;
        this.tokens = tokens;
        this.checkpoints = checkpoints;
    }

    public async Task<OfflineTransportResult> DeliverAsync(OfflineQueueItem item, string payloadJson, CancellationToken cancellationToken = default)
    {
        var token = await tokens.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
        {
            // No request is sent here, so the correlation value is the item id formatted as 32 hex
            // digits with no hyphens.
            return new OfflineTransportResult(OfflineDeliveryDisposition.AUTH_BLOCKED, "CENTRAL_AUTHENTICATION_REQUIRED", item.Id.ToString("N"));
        }

        // Kinds other than these two throw, so the caller gets an exception rather than a result.
        var schema = item.Kind switch
        {
            OfflineOperationKind.CASH_SALE => "OFFLINE_CASH_SALE_V1",
            OfflineOperationKind.STOCKTAKE_COUNT_ATTEMPT => "STOCKTAKE_COUNT_ATTEMPT_V1",
            _ => throw new InvalidOperationException("OFFLINE_MUTATION_NOT_DELIVERABLE")
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/sync/push");
        request.Content = JsonContent.Create(new
        {
            operationId = item.OperationId,
            kind = schema,
            payload = payloadJson,
            sinceCursor = await checkpoints.GetCheckpointVersionAsync(cancellationToken),
            acknowledgedCursors = Array.Empty<Guid>(),
            limit = 2
        });
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-Jallavan-Sync-Protocol", "1");
        request.Headers.TryAddWithoutValidation("X-Correlation-ID", item.Id.ToString("N"));

        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The server's correlation header takes precedence; if the header is present but has no
        // values, the result is null rather than the item id.
        var correlation = response.Headers.TryGetValues("X-Correlation-ID", out var values) ? values.FirstOrDefault() : item.Id.ToString("N");
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            return new OfflineTransportResult(OfflineDeliveryDisposition.AUTH_BLOCKED, "CENTRAL_AUTHENTICATION_REQUIRED", correlation);
        }

        // These checks run before the body is read, so for example a 503 becomes RETRY with code
        // "HTTP_503" whatever the body says.
        if ((int)response.StatusCode >= 500 || (int)response.StatusCode == 429)
        {
            return new OfflineTransportResult(OfflineDeliveryDisposition.RETRY, $"HTTP_{(int)response.StatusCode}", correlation);
        }

        // 426 Upgrade Required means the protocol version sent in the header is not accepted.
        if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired)
        {
            return new OfflineTransportResult(OfflineDeliveryDisposition.PROTOCOL_BLOCKED, "PROTOCOL_UPDATE_REQUIRED", correlation);
        }

        JsonDocument? body = null;
        try
        {
            // Malformed JSON leaves body null, and every later Property lookup then yields null;
            // other exceptions still propagate.
            body = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken);
        }
        catch (JsonException)
        {
        }

        using var bodyDocument = body;
        var root = body?.RootElement;
        var outcome = Property(root, "outcome");
        // With no usable error field, the code is built from the status, so a bare 400 gives
        // "HTTP_400".
        var errorCode = Property(root, "errorCode") ?? Property(root, "code") ?? $"HTTP_{(int)response.StatusCode}";
        var cursor = Cursor(Property(root, "acceptedCursor") ?? Property(root, "cursor"));

        if (response.IsSuccessStatusCode && outcome is "APPLIED" or "REPLAYED")
        {
            // A reply claiming success is downgraded to RETRY unless its operationId parses and
            // equals the item's and its cursor decodes to a positive number; a matching id with a
            // missing cursor still retries.
            if (!Guid.TryParse(Property(root, "operationId"), out var ackedOperationId) || ackedOperationId != item.OperationId || cursor is not > 0)
            {
                return new OfflineTransportResult(OfflineDeliveryDisposition.RETRY, "CENTRAL_ACK_NOT_VERIFIED", correlation);
            }
        }

        if (response.IsSuccessStatusCode)
        {
            // A success status with a missing or unknown outcome is retried. CONFLICT and REJECTED
            // carry no cursor.
            return outcome switch
            {
                "APPLIED" => new OfflineTransportResult(OfflineDeliveryDisposition.ACCEPTED, null, correlation, cursor),
                "REPLAYED" => new OfflineTransportResult(OfflineDeliveryDisposition.REPLAYED, null, correlation, cursor),
                "CONFLICT" => new OfflineTransportResult(OfflineDeliveryDisposition.CONFLICT, errorCode, correlation),
                "REJECTED" => new OfflineTransportResult(OfflineDeliveryDisposition.REJECTED, errorCode, correlation),
                _ => new OfflineTransportResult(OfflineDeliveryDisposition.RETRY, "CENTRAL_RESPONSE_INVALID", correlation)
            };
        }

        // Remaining non-success statuses are final: 409 becomes CONFLICT, and any other, such as
        // 400 or 404, becomes REJECTED.
        return response.StatusCode == System.Net.HttpStatusCode.Conflict
            ? new OfflineTransportResult(OfflineDeliveryDisposition.CONFLICT, errorCode, correlation)
            : new OfflineTransportResult(OfflineDeliveryDisposition.REJECTED, errorCode, correlation);
    }

    /// <summary>
    /// Returns a value only when the root is an object and the property is a JSON string, so a
    /// numeric cursor or id reads as null.
    /// </summary>
    private static string? Property(JsonElement? root, string name) =>
        root is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// A blank or undecodable cursor gives null. Only ArgumentException from decoding is caught.
    /// </summary>
    private static long? Cursor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return CentralSyncProtocol.DecodeCursor(value);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
