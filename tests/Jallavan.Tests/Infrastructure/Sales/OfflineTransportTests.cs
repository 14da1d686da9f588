/*
 * Checks how HttpOfflineSyncTransport delivers one queued offline item to central and how each
 * answer becomes a queue disposition. A fake central server records the request and its body, and
 * it answers with a fixed status and body. The same object also hands the transport its access
 * token and checkpoint version. Each test builds a new transport over an HttpClient on that fake
 * and delivers an item with a JSON payload. It then checks the returned disposition, error code or
 * central sequence, or the request that was captured.
 */
using System.Net;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// The till's delivery of a queued offline sale over HTTP: what it sends and how each central
/// answer becomes a queue disposition.
/// </summary>
public sealed class OfflineTransportTests
{
    /// <summary>
    /// One object serves as HTTP handler, token source and checkpoint source, so the tests pass it
    /// three times to the transport. Status and body are fixed per instance, and each send
    /// overwrites Request and RequestBody.
    /// </summary>
    private sealed class Central(HttpStatusCode status, string? body) : HttpMessageHandler, ICentralAccessTokenSource, ICentralCheckpointSource
    {
        /// <summary>
        /// Init-only, so a test can blank it at construction to simulate a device with no usable
        /// token.
        /// </summary>
        public string? Token { get; init; } = "device-token";
        public HttpRequestMessage? Request { get; private set; }
        public string? RequestBody { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            // The body is read while the request is still in hand, so later assertions can parse
            // what was sent; it stays null when the request has no content.
            RequestBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            // A null body gives a response with a status and no content, which the refusal cases
            // use.
            return new HttpResponseMessage(status) { Content = body is null ? null : new StringContent(body) };
        }

        public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult(Token!);
        public Task<long> GetCheckpointVersionAsync(CancellationToken ct = default) => Task.FromResult(7L);
    }

    private static readonly OfflineQueueItem Sale = new(Guid.NewGuid(), Guid.NewGuid(), OfflineOperationKind.CASH_SALE, OfflineQueueState.IN_FLIGHT, 1,
        DateTimeOffset.UtcNow, null, null, null);

    /// <summary>
    /// A new transport is built per delivery, and relative request paths resolve against the
    /// central.test base address.
    /// </summary>
    private static Task<OfflineTransportResult> Deliver(Central central) =>
        new HttpOfflineSyncTransport(new HttpClient(central) { BaseAddress = new Uri("https://central.test") }, central, central).DeliverAsync(Sale, "{\"sale\":1}");

    [Fact]
    public async Task An_applied_push_is_accepted_with_the_central_cursor()
    {
        // The doubled braces are literal JSON braces, and the cursor comes from
        // EfCentralSyncService.EncodeCursor(42), so the expected sequence 42 shows the transport
        // decodes the cursor back to a number.
        var central = new Central(HttpStatusCode.OK, $"{{\"outcome\":\"APPLIED\",\"acceptedCursor\":\"{EfCentralSyncService.EncodeCursor(42)}\"}}");

        var result = await Deliver(central);

        Assert.Equal((OfflineDeliveryDisposition.ACCEPTED, 42L), (result.Disposition, result.CentralSequence));
        // The push goes to /api/v1/sync/push with the token from the source as a Bearer header.
        // The body carries operationType OfflineCashSaleV1 and the item's OperationId as
        // clientOperationId.
        Assert.Equal("/api/v1/sync/push", central.Request!.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer device-token", central.Request.Headers.Authorization!.ToString());
        using var sent = JsonDocument.Parse(central.RequestBody!);
        Assert.Equal(OfflineSyncProtocol.OfflineCashSaleV1, sent.RootElement.GetProperty("operationType").GetString());
        Assert.Equal(Sale.OperationId, sent.RootElement.GetProperty("clientOperationId").GetGuid());
    }

    /// <summary>
    /// 401 maps to AUTH_BLOCKED, 503 to RETRY and 426 to PROTOCOL_BLOCKED. A 200 with REPLAYED maps
    /// to REPLAYED, and a 200 with an unknown outcome is retried rather than accepted. A 409 maps
    /// to CONFLICT and a 422 with a package code to REJECTED.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, null, OfflineDeliveryDisposition.AUTH_BLOCKED)]
    [InlineData(HttpStatusCode.ServiceUnavailable, null, OfflineDeliveryDisposition.RETRY)]
    [InlineData(HttpStatusCode.UpgradeRequired, null, OfflineDeliveryDisposition.PROTOCOL_BLOCKED)]
    [InlineData(HttpStatusCode.OK, "{\"outcome\":\"REPLAYED\"}", OfflineDeliveryDisposition.REPLAYED)]
    [InlineData(HttpStatusCode.OK, "{\"outcome\":\"SOMETHING\"}", OfflineDeliveryDisposition.RETRY)]
    [InlineData(HttpStatusCode.Conflict, "{\"code\":\"OFFLINE_CASH_SESSION_INVALID\"}", OfflineDeliveryDisposition.CONFLICT)]
    [InlineData(HttpStatusCode.UnprocessableEntity, "{\"code\":\"OFFLINE_SALE_PACKAGE_INVALID\",\"reasonCode\":\"OFFLINE_SALE_PACKAGE_INVALID\"}", OfflineDeliveryDisposition.REJECTED)]
    public async Task Each_central_answer_maps_to_its_queue_disposition(HttpStatusCode status, string? body, OfflineDeliveryDisposition expected)
    {
        Assert.Equal(expected, (await Deliver(new Central(status, body))).Disposition);
    }

    /// <summary>
    /// An adjustment refused with no body, or with a plain-text body, still gets a disposition from
    /// its status alone. The error code is HTTP_ plus the numeric status, e.g. 400 gives HTTP_400.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, null, OfflineDeliveryDisposition.CONFLICT)]
    [InlineData(HttpStatusCode.BadRequest, "Bad Request", OfflineDeliveryDisposition.REJECTED)]
    public async Task An_adjustment_refused_without_a_json_body_maps_to_its_queue_disposition(HttpStatusCode status, string? body, OfflineDeliveryDisposition expected)
    {
        var central = new Central(status, body);
        var adjustment = new OfflineQueueItem(Guid.NewGuid(), Guid.NewGuid(), OfflineOperationKind.INVENTORY_ADJUSTMENT, OfflineQueueState.IN_FLIGHT, 1,
            DateTimeOffset.UtcNow, null, null, null);
        // The contract carries the queue item's OperationId, so payload and item name the same
        // operation.
        var payload = JsonSerializer.Serialize(new OfflineInventoryAdjustmentContract(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            Guid.NewGuid(), adjustment.OperationId, -2m, "DAMAGED", "", DateTimeOffset.UtcNow));

        var result = await new HttpOfflineSyncTransport(new HttpClient(central) { BaseAddress = new Uri("https://central.test") }, central, central)
            .DeliverAsync(adjustment, payload);

        Assert.Equal((expected, $"HTTP_{(int)status}"), (result.Disposition, result.ErrorCode));
    }

    [Fact]
    public async Task Without_a_token_nothing_is_sent_and_the_item_waits_for_authentication()
    {
        // The token is set empty here, and the null Request shows the transport returned
        // AUTH_BLOCKED without any HTTP call.
        var central = new Central(HttpStatusCode.OK, "{}") { Token = "" };
        var result = await Deliver(central);
        Assert.Equal(OfflineDeliveryDisposition.AUTH_BLOCKED, result.Disposition);
        Assert.Null(central.Request);
    }
}
