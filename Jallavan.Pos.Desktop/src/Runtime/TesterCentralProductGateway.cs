/*
 * Connects the POS product editor to the central server over HTTP. Each product, category,
 * tax-class, barcode and image operation becomes a relative path and an optional JSON body, and is
 * sent through Send, SendNullable or the multipart upload. Before every request, Guard requires a
 * base address that the channel guard accepts for this release. A bearer token and the sync
 * protocol header are then attached. Send and SendNullable retry 429 responses with a delay from
 * RetryDelay, and other failed responses go to TesterCentralApiError.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed class TesterCentralProductGateway : IPosProductGateway
{
    /// <summary>
    /// The Web defaults give a camel-case naming policy. The snake_case names in the anonymous
    /// request bodies already start lower-case, so they go out unchanged. Case-insensitive matching
    /// lets response fields bind whatever their casing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _client;
    private readonly ITesterDeviceTokenProvider _tokens;
    private readonly PosReleaseIdentity _release;

    public TesterCentralProductGateway(HttpClient client, ITesterDeviceTokenProvider tokens, PosReleaseIdentity release)
    {
        _client = client;
        _tokens = tokens;
        _release = release;
    }

    /// <summary>
    /// Every request path is relative, so a client with no BaseAddress could not resolve it. This
    /// fails first, and only then asks the channel guard to check the address against the release
    /// identity.
    /// </summary>
    private void Guard()
    {
        if (_client.BaseAddress is null) throw new InvalidOperationException("TESTER_CENTRAL_ENDPOINT_REQUIRED");
        PosChannelGuards.RequireCentralEndpoint(_release, _client.BaseAddress);
    }

    public Task<ProductEditorSnapshot> GetAsync(Guid productId, CancellationToken ct = default)
        => Send<ProductEditorSnapshot>(HttpMethod.Get, $"api/v1/pos/products/{productId}", null, ct);
    public Task<ProductEditorSnapshot> SaveAsync(Guid productId, PosProductUpdate update, CancellationToken ct = default)
        => Send<ProductEditorSnapshot>(HttpMethod.Put, $"api/v1/pos/products/{productId}", update, ct);
    /// <summary>
    /// The barcode is normalized before it is escaped, so the path carries the canonical form. A
    /// 404 comes back as null, meaning no owner, instead of as an error.
    /// </summary>
    public Task<PosBarcodeOwner?> ResolveBarcodeAsync(string barcode, CancellationToken ct = default)
        => SendNullable<PosBarcodeOwner>(HttpMethod.Get, "api/v1/pos/barcodes/" + Uri.EscapeDataString(ScannableCode.Normalize(barcode)), ct);
    public async Task<bool> GetWebshopEnabledAsync(Guid productId, CancellationToken ct = default)
    {
        // Only the flag from the commerce sub-resource is passed back to the caller.
        var state = await Send<WebshopState>(HttpMethod.Get, $"api/v1/pos/products/{productId}/commerce", null, ct);
        return state.WebshopEnabled;
    }
    public Task<PosProductCreateResult> CreateAsync(PosProductCreate product, CancellationToken ct = default)
        => Send<PosProductCreateResult>(HttpMethod.Post, "api/v1/pos/products", product, ct);
    /// <summary>
    /// The DELETE carries a JSON body with the version and operation id. The response is read as a
    /// JsonElement only to reuse Send's status handling, and is then discarded.
    /// </summary>
    public async Task DeactivateAsync(Guid productId, long expectedVersion, string reason, Guid operationId, CancellationToken ct = default)
        => await Send<System.Text.Json.JsonElement>(HttpMethod.Delete, $"api/v1/pos/products/{productId}", new { expected_version = expectedVersion, operation_id = operationId, reason }, ct);

    public Task<IReadOnlyList<PosCategoryProjection>> CategoriesAsync(CancellationToken ct = default) => Send<IReadOnlyList<PosCategoryProjection>>(HttpMethod.Get, "api/v1/pos/categories", null, ct);
    public Task<IReadOnlyList<PosTaxClassProjection>> TaxClassesAsync(CancellationToken ct = default) => Send<IReadOnlyList<PosTaxClassProjection>>(HttpMethod.Get, "api/v1/pos/tax-classes", null, ct);
    /// <summary>
    /// This is the same body shape that SaveCategoryAsync sends, but expected_version is written as
    /// an explicit null because a new category has no version yet.
    /// </summary>
    public Task<PosCategoryProjection> CreateCategoryAsync(string name, Guid? parentId, int sortOrder, bool webshopEnabled, Guid operationId, CancellationToken ct = default)
        => Send<PosCategoryProjection>(HttpMethod.Post, "api/v1/pos/categories", new { name, parent_category_id = parentId, sort_order = sortOrder, webshop_enabled = webshopEnabled, expected_version = (long?)null, operation_id = operationId }, ct);
    public Task<PosCategoryProjection> SaveCategoryAsync(Guid categoryId, string name, Guid? parentId, int sortOrder, bool webshopEnabled, long expectedVersion, Guid operationId, CancellationToken ct = default)
        => Send<PosCategoryProjection>(HttpMethod.Put, $"api/v1/pos/categories/{categoryId}", new { name, parent_category_id = parentId, sort_order = sortOrder, webshop_enabled = webshopEnabled, expected_version = (long?)expectedVersion, operation_id = operationId }, ct);
    public Task<PosCategoryProjection> DeactivateCategoryAsync(Guid categoryId, long expectedVersion, string reason, Guid operationId, CancellationToken ct = default)
        => Send<PosCategoryProjection>(HttpMethod.Delete, $"api/v1/pos/categories/{categoryId}", new { expected_version = expectedVersion, operation_id = operationId, reason }, ct);
    /// <summary>
    /// This hits the same endpoint as DeactivateCategoryAsync and differs only by adding
    /// remove_assignments = true.
    /// </summary>
    public Task<PosCategoryProjection> UnassignAndDeactivateCategoryAsync(Guid categoryId, long expectedVersion, string reason, Guid operationId, CancellationToken ct = default)
        => Send<PosCategoryProjection>(HttpMethod.Delete, $"api/v1/pos/categories/{categoryId}", new { expected_version = expectedVersion, operation_id = operationId, reason, remove_assignments = true }, ct);
    /// <summary>
    /// A fresh operation id is made on each call, so two calls are two separate operations. Callers
    /// that must repeat an upload with the same id use the overload.
    /// </summary>
    public Task<PosProductImageResult> UploadImageAsync(Guid productId, string filePath, CancellationToken ct = default)
        => UploadImageAsync(productId, filePath, Guid.NewGuid(), ct);
    public Task<PosImageRemovalResult> RemoveImageAsync(Guid productId, Guid operationId, string? expectedSha256, CancellationToken ct = default)
        => Send<PosImageRemovalResult>(HttpMethod.Post, $"api/v1/pos/products/{productId}/image/remove", new { operation_id = operationId, expected_sha256 = expectedSha256 }, ct);
    public async Task<IReadOnlyList<PosImageState>> ImageStatesAsync(CancellationToken ct = default)
        => await Send<PosImageState[]>(HttpMethod.Get, "api/v1/pos/product-images", null, ct);
    /// <summary>
    /// This builds its own request because the body is multipart form data rather than JSON. Unlike
    /// Send, it has no 429 retry loop.
    /// </summary>
    public async Task<PosProductImageResult> UploadImageAsync(Guid productId, string filePath, Guid operationId, CancellationToken ct = default)
    {
        Guard();
        var token = await _tokens.GetAccessTokenAsync(ct);
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(operationId.ToString("D")), "operationId");
        var file = new StreamContent(stream);
        // The content type comes from the lowercased extension, so "photo.JPG" gives image/jpeg.
        // Any other extension throws after the file is opened but before any request is sent.
        file.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(filePath).ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".webp" => "image/webp", _ => throw new InvalidOperationException("Csak JPG, PNG vagy WebP kép használható.") });
        content.Add(file, "image", Path.GetFileName(filePath));
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/v1/pos/products/{productId}/image") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
        using var response = await _client.SendAsync(request, ct);
        await TesterCentralApiError.EnsureSuccessAsync(response, ct);
        var result = await response.Content.ReadFromJsonAsync<PosProductImageResult>(Json, ct);
        return result ?? throw new InvalidOperationException("EMPTY_TESTER_CENTRAL_RESPONSE");
    }
    /// <summary>
    /// The token is fetched once and reused on every attempt, and a blank token stops the call
    /// before any network traffic. The request and its JSON content are rebuilt on each pass,
    /// because an HttpRequestMessage cannot be sent twice.
    /// </summary>
    private async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        Guard();
        var token = await _tokens.GetAccessTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("TESTER_CREDENTIAL_REQUIRED");
        for (var attempt = 1; ; attempt++)
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await _client.SendAsync(request, ct);
            // Attempts 1 to 4 wait and retry on 429. A fifth 429 falls through to
            // EnsureSuccessAsync, which handles it like any other failure.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 5)
            {
                await Task.Delay(RetryDelay(response, attempt), ct);
                continue;
            }
            await TesterCentralApiError.EnsureSuccessAsync(response, ct);
            var result = await response.Content.ReadFromJsonAsync<T>(Json, ct);
            // A body that deserializes to null, such as the literal null, is turned into an
            // exception, so callers never get a null result.
            return result ?? throw new InvalidOperationException("EMPTY_TESTER_CENTRAL_RESPONSE");
        }
    }

    /// <summary>
    /// The 404 check comes before the retry check, so a missing resource returns null at once. Only
    /// GET requests are retried on 429, and no body is ever sent.
    /// </summary>
    private async Task<T?> SendNullable<T>(HttpMethod method, string path, CancellationToken ct) where T : class
    {
        Guard();
        var token = await _tokens.GetAccessTokenAsync(ct);
        for (var attempt = 1; ; attempt++)
        {
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
            using var response = await _client.SendAsync(request, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
            if (method == HttpMethod.Get && response.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 5)
            {
                await Task.Delay(RetryDelay(response, attempt), ct);
                continue;
            }
            await TesterCentralApiError.EnsureSuccessAsync(response, ct);
            return await response.Content.ReadFromJsonAsync<T>(Json, ct);
        }
    }

    private static TimeSpan RetryDelay(HttpResponseMessage response, int attempt)
    {
        // Delta is only set when Retry-After is given in seconds. A date form leaves it null, and
        // the stepped fallback below is used.
        var requested = response.Headers.RetryAfter?.Delta;
        if (requested is { } delay && delay > TimeSpan.Zero)
        {
            // A server-requested delay is capped, so a Retry-After of 90 seconds waits 60 seconds.
            return delay > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : delay;
        }

        // Without a usable header the wait grows with the attempt: 15, 30, 45 and 60 seconds for
        // attempts 1 to 4.
        return TimeSpan.FromSeconds(15 * attempt);
    }

    /// <summary>
    /// With the Web options this binds the webshopEnabled field of the commerce response.
    /// </summary>
    private sealed record WebshopState(bool WebshopEnabled);
}
