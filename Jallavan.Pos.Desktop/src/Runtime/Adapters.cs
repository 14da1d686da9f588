/*
 * Two HTTP gateways connect the POS device to a central server: one commits sales and exchanges
 * and reads transactions and receipts, the other lists, reads and moves web orders between states.
 * Both refuse to construct without a base address that passes the release channel guard. Both ask
 * the token provider for a bearer token on each call and add the sync protocol header. The sale
 * gateway waits and resends after HTTP 429 and reports errors through TesterCentralApiError. The
 * web-order gateway sends once and turns 409 into its own version-conflict error.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed class TesterCentralSaleGateway : IPosSaleGateway
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly HttpClient client;
    private readonly ITesterDeviceTokenProvider tokens;
    public TesterCentralSaleGateway(HttpClient client, ITesterDeviceTokenProvider tokens, PosReleaseIdentity release)
    {
        // The base address is checked before the channel guard runs, and it must be set because
        // every request below uses a relative path.
        if (client.BaseAddress is null) throw new InvalidOperationException("TESTER_CENTRAL_ENDPOINT_REQUIRED");
        PosChannelGuards.RequireCentralEndpoint(release, client.BaseAddress);
        this.client = client;
        this.tokens = tokens;
    }
    public async Task<PosSaleCommitResult> CommitAsync(PosSaleSubmission sale, CancellationToken ct = default)
    {
        // A single line with negative quantity makes the whole submission an exchange, which
        // changes both the total check and the endpoint.
        var isExchange = sale.Lines.Any(line => line.Quantity < 0);
        // Totals must never be negative, and a zero total passes only for exchanges. Barcode items
        // need a barcode, and open items need a category, a display name and a positive unit
        // price. For example, an exchange returning one item and adding one of equal price has a 0
        // total and passes, while a normal sale with that total is rejected.
        if (sale.OperationId == Guid.Empty || sale.ExpectedFinalPayableTotal < 0m || (!isExchange && sale.ExpectedFinalPayableTotal == 0m)
            || sale.Lines.Count == 0 || sale.Lines.Any(x => x.Quantity == 0m || (!x.IsOpenItem && string.IsNullOrWhiteSpace(x.Barcode))
                || (x.IsOpenItem && (string.IsNullOrWhiteSpace(x.OpenItemCategory) || string.IsNullOrWhiteSpace(x.DisplayName) || x.UnitPriceBrutto <= 0))))
            throw new ArgumentException("POS_SALE_SUBMISSION_INVALID");
        // Exchanges post to their own endpoint, and both routes expect the same commit result
        // shape.
        return await SendAsync<PosSaleCommitResult>(HttpMethod.Post, isExchange ? "api/v1/pos/exchanges" : "api/v1/pos/sales", sale, retryRateLimit: true, ct);
    }
    public async Task<PosExchangeHistoryPage> ExchangeHistoryAsync(Guid[] known, CancellationToken ct)
    {
        // A 404 is an older-server capability state: treat it as an empty page.
        try
        {
            return await SendAsync<PosExchangeHistoryPage>(HttpMethod.Post, "api/v1/pos/exchanges/history", new PosExchangeHistoryRequest(known), retryRateLimit: true, ct);
        }
        catch (TesterCentralApiException ex) when (ex.ResponseStatusCode == HttpStatusCode.NotFound)
        {
            return new PosExchangeHistoryPage(false, Array.Empty<PosExchangeReceipt>());
        }
    }
    public async Task<PosTransactionDetail> DetailAsync(Guid saleId, CancellationToken ct = default)
        => await SendAsync<PosTransactionDetail>(HttpMethod.Get, $"api/v1/pos/transactions/{saleId}", null, retryRateLimit: true, ct);
    public async Task<ReceiptDocument> ReceiptAsync(Guid saleId, CancellationToken ct = default)
        => await SendAsync<ReceiptDocument>(HttpMethod.Get, $"api/v1/pos/transactions/{saleId}/receipt", null, retryRateLimit: true, ct);
    public async Task<PosSaleCommitResult> RecoverReceiptAsync(Guid saleId, CancellationToken ct = default)
        => await SendAsync<PosSaleCommitResult>(HttpMethod.Post, $"api/v1/pos/transactions/{saleId}/receipt/recover", null, retryRateLimit: true, ct);


    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool retryRateLimit, CancellationToken ct)
    {
        // The token is fetched once before the loop and reused for every retry of this call.
        var token = await tokens.GetAccessTokenAsync(ct); if (string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("TESTER_CREDENTIAL_REQUIRED");
        for (var attempt = 1; ; attempt++)
        {
            // A fresh request and fresh JSON content are built on each attempt, because HttpClient
            // will not send the same request message twice.
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await client.SendAsync(request, ct);
            // Attempts 1 to 4 may wait and retry, so a fifth 429 in a row falls through to the
            // error mapping below.
            if ((int)response.StatusCode == 429 && retryRateLimit && attempt < 5)
            {
                // Only a positive relative Retry-After is honoured. Otherwise the wait grows by
                // attempt: 15 s, 30 s, 45 s, then 60 s.
                var retryAfter = response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero ? delta : TimeSpan.FromSeconds(15 * attempt);
                // The wait is capped at 65 s, so a server Retry-After of 120 s still waits only 65
                // s. Cancelling the token ends the wait.
                await Task.Delay(retryAfter > TimeSpan.FromSeconds(65) ? TimeSpan.FromSeconds(65) : retryAfter, ct);
                continue;
            }
            await TesterCentralApiError.EnsureSuccessAsync(response, ct);
            // A body that deserializes to null, such as a JSON literal null, is reported as an
            // empty response instead of being returned.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new InvalidOperationException("EMPTY_CENTRAL_RESPONSE");
        }
    }
}

public sealed class TesterCentralWebOrderGateway : IPosWebOrderGateway
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;
    private readonly ITesterDeviceTokenProvider tokens;
    public TesterCentralWebOrderGateway(HttpClient client, ITesterDeviceTokenProvider tokens, PosReleaseIdentity release)
    {
        if (client.BaseAddress is null) throw new InvalidOperationException("CENTRAL_ENDPOINT_REQUIRED");
        PosChannelGuards.RequireCentralEndpoint(release, client.BaseAddress);
        this.client = client;
        this.tokens = tokens;
    }
    public async Task<WebOrderObservationPage> QueryAsync(WebOrderObservationQuery query, CancellationToken ct = default)
    {
        var parameters = new List<string>();
        // Only non-null query fields are added, and their text values are escaped. For example,
        // Cursor "a b" with everything else null gives "?cursor=a%20b", and with no fields set no
        // "?" is added.
        if (query.Cursor is not null) parameters.Add("cursor=" + Uri.EscapeDataString(query.Cursor));
        if (query.PageSize is not null) parameters.Add($"pageSize={query.PageSize}");
        if (query.State is not null) parameters.Add("state=" + Uri.EscapeDataString(query.State));
        if (query.Search is not null) parameters.Add("search=" + Uri.EscapeDataString(query.Search));
        return await Send<WebOrderObservationPage>(HttpMethod.Get, "api/v1/pos/web-orders" + (parameters.Count == 0 ? "" : "?" + string.Join("&", parameters)), null, ct);
    }
    /// <summary>
    /// The D format writes the id as 32 hexadecimal digits separated by hyphens.
    /// </summary>
    public Task<WebOrderObservation> GetAsync(Guid id, CancellationToken ct = default) => Send<WebOrderObservation>(HttpMethod.Get, $"api/v1/pos/web-orders/{id:D}", null, ct);
    public Task<WebOrderResult> TransitionAsync(DeviceWebOrderTransition command, CancellationToken ct = default) => Send<WebOrderResult>(HttpMethod.Post, $"api/v1/pos/web-orders/{command.OrderId:D}/transitions", command, ct);
    /// <summary>
    /// There is no rate-limit retry here, so each call sends exactly one request.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var token = await tokens.GetAccessTokenAsync(ct); if (string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("TESTER_CREDENTIAL_REQUIRED");
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        using var response = await client.SendAsync(request, ct);
        // 409 is checked before EnsureSuccessStatusCode so that a version conflict surfaces as a
        // distinct error instead of a generic HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Conflict) throw new InvalidOperationException("WEB_ORDER_VERSION_CONFLICT");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new InvalidOperationException("EMPTY_CENTRAL_RESPONSE");
    }
}
public sealed record LocalOperationalIntegrity(LocalOperationalHealth Health, int ProductCount, int BarcodeCount, long LastAppliedServerSequence, int PendingOutbox, int Conflicts, string Reference, TimeSpan Duration);
public sealed record LocalOperationalSnapshot(DeviceBootstrapIdentity Identity, IReadOnlyList<ProductCardModel> Products, string? ResumeCursor, long LastAppliedServerSequence);
