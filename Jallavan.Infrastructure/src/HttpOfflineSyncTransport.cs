/*
 * Sends one queued offline operation to the central server and turns the HTTP reply into an
 * OfflineTransportResult disposition. DeliverAsync fetches a bearer token first. For sync-push
 * operations it also reads the current central checkpoint, and it classifies the reply by status
 * code before reading any body. After that, the JSON "outcome" field decides the result. Inventory
 * adjustments go to DeliverInventoryAsync, which maps statuses on its own and checks the server's
 * acknowledgement. The Property and Cursor helpers pull string fields out of the reply body
 * without throwing when fields are absent or malformed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// HTTP delivery of queued offline operations to the central server.
/// POS fulfilment and stocktake attempts go through the sync push contract;
/// inventory adjustments use the POS adjustment endpoint. Retryable ambiguity
/// preserves the same operation id until an authoritative response is observed.
/// </summary>
public sealed class HttpOfflineSyncTransport : IOfflineSyncTransport
{
    private readonly HttpClient _client;
    private readonly ICentralAccessTokenSource _tokens;
    private readonly ICentralCheckpointSource _checkpoints;
    public HttpOfflineSyncTransport(HttpClient client, ICentralAccessTokenSource tokens, ICentralCheckpointSource checkpoints) { _client = client; _tokens = tokens; _checkpoints = checkpoints; }
    public async Task<OfflineTransportResult> DeliverAsync(OfflineQueueItem item, string payloadJson, CancellationToken cancellationToken = default)
    {
        var token = await _tokens.GetAccessTokenAsync(cancellationToken);
        // With no usable token nothing is sent. The item is reported as auth-blocked rather than
        // rejected, so it stays in the queue.
        if (string.IsNullOrWhiteSpace(token)) return new OfflineTransportResult(OfflineDeliveryDisposition.AUTH_BLOCKED, "CENTRAL_AUTHENTICATION_REQUIRED", item.Id.ToString("N"));
        // Inventory adjustments never use the sync-push envelope, so none of the outcome mapping
        // below applies to them.
        if (item.Kind == OfflineOperationKind.INVENTORY_ADJUSTMENT) return await DeliverInventoryAsync(item, payloadJson, token, cancellationToken);
        // An unknown kind throws instead of returning a disposition, so the caller gets an
        // exception rather than a queue state.
        var operationType = item.Kind switch { OfflineOperationKind.CASH_SALE => OfflineSyncProtocol.OfflineCashSaleV1, OfflineOperationKind.EXCHANGE => OfflineSyncProtocol.OfflineExchangeV1, OfflineOperationKind.STOCKTAKE_COUNT_ATTEMPT => OfflineSyncProtocol.StocktakeCountAttemptV1, _ => throw new InvalidOperationException("OFFLINE_MUTATION_NOT_DELIVERABLE") };
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/sync/push");
        // The payload goes out as a JSON string field, not a nested object, and the checkpoint is
        // read fresh on each delivery. clientOperationId comes from item.OperationId, while the
        // correlation header uses item.Id.
        request.Content = JsonContent.Create(new { clientOperationId = item.OperationId, operationType, payload = payloadJson, centralCheckpoint = await _checkpoints.GetCheckpointVersionAsync(cancellationToken), definitions = Array.Empty<Guid>(), definitionVersion = 2 });
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-Jallavan-Sync-Protocol", "1");
        request.Headers.TryAddWithoutValidation("X-Correlation-ID", item.Id.ToString("N"));
        // ResponseHeadersRead returns once the headers arrive, so the status checks below can
        // return without reading the body.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // The server's correlation id is preferred. Otherwise it falls back to item.Id in "N"
        // format, which is 32 hex digits without hyphens.
        var correlation = response.Headers.TryGetValues("X-Correlation-ID", out var values) ? values.FirstOrDefault() : item.Id.ToString("N");
        // Authentication failures are checked before any body is read. Each one comes back as a
        // auth-blocked result, so the item stays queued until a token is accepted.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) return new OfflineTransportResult(OfflineDeliveryDisposition.AUTH_BLOCKED, "CENTRAL_AUTHENTICATION_REQUIRED", correlation);
        // Server errors and 429 retry without reading the body; a 503, for example, yields code
        // "HTTP_503".
        if ((int)response.StatusCode >= 500 || (int)response.StatusCode == 429) return new OfflineTransportResult(OfflineDeliveryDisposition.RETRY, $"HTTP_{(int)response.StatusCode}", correlation);
        if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired) return new OfflineTransportResult(OfflineDeliveryDisposition.PROTOCOL_BLOCKED, "PROTOCOL_UPDATE_REQUIRED", correlation);
        JsonDocument? body = null;
        // A malformed body leaves body null, and every Property lookup then returns null.
        try { body = await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken); } catch (JsonException) { }
        // Disposes the parsed document when the method ends; a null body is allowed here.
        using var _ = body;
        var root = body?.RootElement;
        var outcome = Property(root, "outcome");
        // Fallback order is errorCode, then code, then the status; a 400 with neither field yields
        // "HTTP_400".
        var code = Property(root, "errorCode") ?? Property(root, "code") ?? $"HTTP_{(int)response.StatusCode}";
        // acceptedCursor wins over cursor, and a cursor that cannot be decoded becomes null rather
        // than failing delivery.
        var cursor = Cursor(Property(root, "acceptedCursor") ?? Property(root, "cursor"));
        var reason = OfflineRejectionReasons.Safe(Property(root, "reasonCode"));
        if (response.IsSuccessStatusCode)
        {
            // On 2xx the status alone does not settle the result; the body's outcome does. A
            // missing or unknown outcome, including an unparseable body, becomes RETRY so the item
            // stays queued. Only APPLIED and REPLAYED carry the cursor.
            return outcome switch
            {
                "APPLIED" => new OfflineTransportResult(OfflineDeliveryDisposition.ACCEPTED, null, correlation, CentralSequence: cursor),
                "REPLAYED" => new OfflineTransportResult(OfflineDeliveryDisposition.REPLAYED, null, correlation, CentralSequence: cursor),
                "CONFLICT" => new OfflineTransportResult(OfflineDeliveryDisposition.CONFLICT, code, correlation, ReasonCode: reason, HttpStatus: (int)response.StatusCode),
                "REJECTED" => new OfflineTransportResult(OfflineDeliveryDisposition.REJECTED, code, correlation, ReasonCode: reason, HttpStatus: (int)response.StatusCode),
                _ => new OfflineTransportResult(OfflineDeliveryDisposition.RETRY, "CENTRAL_RESPONSE_INVALID", correlation)
            };
        }
        // This covers every remaining non-2xx status not handled above; 409 becomes CONFLICT and
        // anything else, such as 400 or 404, becomes REJECTED.
        return response.StatusCode == System.Net.HttpStatusCode.Conflict
            ? new OfflineTransportResult(OfflineDeliveryDisposition.CONFLICT, code, correlation, ReasonCode: reason, HttpStatus: (int)response.StatusCode)
            : new OfflineTransportResult(OfflineDeliveryDisposition.REJECTED, code, correlation, ReasonCode: reason, HttpStatus: (int)response.StatusCode);
    }
    private async Task<OfflineTransportResult> DeliverInventoryAsync(OfflineQueueItem item, string payload, string token, CancellationToken ct)
    {
        // A payload of JSON null deserializes to null and throws here.
        var adjustment = JsonSerializer.Deserialize<OfflineInventoryAdjustmentContract>(payload)
            ?? throw new InvalidOperationException("OFFLINE_INVENTORY_ADJUSTMENT_INVALID");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/pos/inventory/adjustments")
        {
            Content = JsonContent.Create(new
            {
                productId = adjustment.ProductId,
                direction = adjustment.Delta > 0 ? "IN" : "OUT",
                quantity = Math.Abs(adjustment.Delta),
                reason = adjustment.Reason,
                note = adjustment.Note,
                clientMutationId = adjustment.OperationId
            })
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("X-Jallavan-Sync-Protocol", "1");
        // Without ResponseHeadersRead the whole body is buffered before this returns.
        using var response = await _client.SendAsync(request, ct);
        // This path sends no correlation header, and every result it returns uses item.Id as the
        // correlation.
        if ((int)response.StatusCode >= 500 || (int)response.StatusCode == 429) return new OfflineTransportResult(OfflineDeliveryDisposition.RETRY, $"HTTP_{(int)response.StatusCode}", item.Id.ToString("N"));
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) return new OfflineTransportResult(OfflineDeliveryDisposition.AUTH_BLOCKED, "CENTRAL_AUTHENTICATION_REQUIRED", item.Id.ToString("N"));
        JsonDocument? body = null;
        // A JSON parse failure is swallowed only for failure statuses; a malformed body on success
        // throws out of this method.
        try { body = await response.Content.ReadFromJsonAsync<JsonDocument>(ct); } catch (JsonException) when (!response.IsSuccessStatusCode) { }
        using var _ = body;
        // Failures here take their code only from "code" and carry no reason code or HTTP status.
        if (!response.IsSuccessStatusCode) return new OfflineTransportResult(response.StatusCode == System.Net.HttpStatusCode.Conflict ? OfflineDeliveryDisposition.CONFLICT : OfflineDeliveryDisposition.REJECTED, Property(body?.RootElement, "code") ?? $"HTTP_{(int)response.StatusCode}", item.Id.ToString("N"));
        var result = body!.RootElement;
        // GetProperty throws if the success body lacks productId, after or balanceVersion.
        var productId = result.GetProperty("productId").GetGuid();
        // An acknowledgement for a different product throws instead of being accepted.
        if (productId != adjustment.ProductId) throw new InvalidOperationException("OFFLINE_INVENTORY_ACKNOWLEDGEMENT_INVALID");
        // The anchor records the server's post-adjustment balance and its balance version.
        return new OfflineTransportResult(OfflineDeliveryDisposition.ACCEPTED, null, item.Id.ToString("N"), Inventory: new OfflineInventoryAnchor(productId, result.GetProperty("after").GetDecimal(), result.GetProperty("balanceVersion").GetInt64()));
    }
    /// <summary>
    /// Returns a value only when root is a JSON object and the property is a string; {"code":409},
    /// for example, yields null.
    /// </summary>
    private static string? Property(System.Text.Json.JsonElement? root, string name) => root is { ValueKind: System.Text.Json.JsonValueKind.Object } value && value.TryGetProperty(name, out var property) && property.ValueKind == System.Text.Json.JsonValueKind.String ? property.GetString() : null;
    /// <summary>
    /// Blank input and an ArgumentException from DecodeCursor both give null; any other exception
    /// propagates.
    /// </summary>
    private static long? Cursor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return EfCentralSyncService.DecodeCursor(value); }
        catch (ArgumentException) { return null; }
    }
}
