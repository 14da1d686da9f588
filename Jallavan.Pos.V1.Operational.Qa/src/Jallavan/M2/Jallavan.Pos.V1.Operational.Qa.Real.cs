/*
 * Builds product catalogues for checkout QA in two ways: from a local JSON fixture that embeds a
 * semicolon-separated CSV, and over HTTP from a snapshot API. HttpCatalogueTransport fetches
 * tokens from an ICatalogueTokenProvider on every request and rejects a wrong scope, an expired
 * session or malformed tokens. It also bounds time, body size, JSON depth and duplicate keys, and
 * checks every header, page and delta before returning it. CandidateCatalogueConnection reads a
 * tester session from environment variables and passes the session and transport to a
 * CatalogueClient for bootstrap. Every transport call must use the same ReaderScope the transport
 * was built with.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DorleNix;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Jallavan.Application;
using Jallavan.M1Qa;
using Jallavan.M2Correction;
using Jallavan.M4;
using Jallavan.QaCheckout;

namespace Jallavan.M2;

/// <summary>
/// Turns a JalnoVex fixture file into a CheckoutCatalogue whose snapshot identity depends only on
/// the file's bytes.
/// </summary>
internal static class JalnoVexCatalogueQa
{
/// <summary>
/// Maps group codes to display names. A code missing here, such as "10", is kept as raw text in
/// Category.
/// </summary>
internal static readonly IReadOnlyDictionary<string, string> Groups = new Dictionary<string, string>
{
["1"] = "1 - Illatszer", ["2"] = "2 - Vegyes Cikkek", ["3"] = "3 - Alkohol",
["4"] = "4 - Akció", ["5"] = "5 - Édesség", ["6"] = "6 - Kávé", ["7"] = "7 - Üdítő",
["8"] = "8 - Élelmiszer", ["9"] = "9 - Hűtős Termékek", ["11"] = "11 - Vitamin"
};
internal static readonly string[] Units = ["db", "ml", "l", "g", "kg"];
/// <summary>
/// Attached as the deposit configuration of every product whose name contains the word DRS.
/// </summary>
internal static readonly Guid DepositConfiguration = QaStore.GuidFrom("JALNOVEX_QA_DRS_50");

/// <summary>
/// The fixture's JSON root needs a string "csv" and an array "links". A missing property, bad
/// header, short row or unparsable number throws, so no partial catalogue is returned.
/// </summary>
internal static CheckoutCatalogue Load(string path)
{
    // This runs before the file is read, so a failure here stops the load without touching the
    // fixture.
    Smoke.RequireMode();
    var bytes = File.ReadAllBytes(path);
    using var document = JsonDocument.Parse(bytes);
    var csv = document.RootElement.GetProperty("csv").GetString()
              ?? throw new InvalidDataException("Missing JalnoVex catalogue rows.");
    // Collects the "main" EANs of links whose side is the fixed EAN and whose amount exceeds 1.
    // Those products are left out of the catalogue below.
    var separators = document.RootElement.GetProperty("links").EnumerateArray()
        .Where(link => link.GetProperty("side").GetString() == "00000005000000"
                       && link.GetProperty("amount").GetDecimal() > 1)
        .Select(link => link.GetProperty("main").GetString())
        .ToHashSet(StringComparer.Ordinal);
    // The hash covers the raw file bytes. Any byte change, even whitespace, gives a new digest and
    // snapshot id.
    var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    var scope = QaScope.Fixture;
    var readerScope = new ReaderScope(
        scope.Tenant, scope.Store, scope.Terminal, scope.Device, scope.Operator, "TESTER");
    var tax = QaStore.GuidFrom("JALNOVEX_QA_MOCK_TAX");
    var depositConfiguration = DepositConfiguration;
    var items = new List<CheckoutCatalogueItem>();
    // TextFieldParser honours quoted fields, so a quoted name may contain semicolons.
    using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(csv));
    parser.SetDelimiters(";");
    parser.TrimWhiteSpace = false;
    var header = parser.ReadFields();
    // The header must match these six names exactly, in this order and case.
    if (header is null || !header.SequenceEqual(["ean", "name", "price", "group", "amount", "unit"]))
        throw new InvalidDataException("Unexpected JalnoVex catalogue columns.");
    while (!parser.EndOfData)
    {
        // A row with any field count other than six fails the whole load.
        var row = parser.ReadFields() is { Length: 6 } fields
            ? fields
            : throw new InvalidDataException("Invalid JalnoVex catalogue row.");
        var (ean, name, priceText, groupText, restText, unitText) = (
            row[0], row[1], row[2], row[3], row[4], row[5]);
        // Skips the fixed EAN itself and every EAN collected in separators.
        if (ean == "00000005000000" || separators.Contains(ean))
            continue;
        var productId = QaStore.GuidFrom("JALNOVEX/" + ean);
        // Thousands separators are disallowed: "12.50" parses, but "1,250.00" throws a
        // FormatException.
        var price = decimal.Parse(
            priceText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        // The "amount" column is parsed the same way. It becomes the product Amount and the editor
        // amount.
        var drs = decimal.Parse(
            restText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        // Whole-word, case-insensitive match: "Cola drs 0.5l" matches, "DRSX" does not.
        var hasDrs = Regex.IsMatch(
            name, @"\bDRS\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        Guid? configuration = hasDrs ? depositConfiguration : null;
        var identity = new IdentityLink(scope.Tenant, ean, productId, ean, null, 1m);
        // "pcs" becomes "db" only on Product. The editor snapshot below still receives the raw
        // unit text.
        var product = new Product
        {
            Ean = ean, Name = name, Price = price,
            Category = Groups.GetValueOrDefault(groupText, groupText),
            Amount = drs, Unit = unitText == "pcs" ? "db" : unitText, Version = 1,
            HasDrs = hasDrs, DrsQuantity = hasDrs ? 1 : 0
        };
        var editor = new ProductEditorSnapshot(
            productId, name, drs, unitText, price, false, hasDrs, configuration,
            null, 1L, ean, null, null, tax, 0m,
            0m, 0m, null, hasDrs ? 1 : 0, null);
        // The fourth argument is 50 for DRS products and 0 otherwise.
        var local = new Input(identity, editor, 0m, hasDrs ? 50 : 0, groupText, true, false,
            LegacyImagePath: null, WooProductId: null, WooCategories: null,
            PriceProof: null, VatProof: null, DrsProof: null, StockProof: null, MetadataProof: null);
        items.Add(new CheckoutCatalogueItem(new Projection(
            identity, product, tax, 0m, configuration, CanonicalImageReference: null, WooProductId: null, AgeRestricted: false), local));
    }
    // The snapshot id is "jalnovex-" plus the first 16 hex digits of the digest. Count covers only
    // the rows kept after skipping, and expiry is DateTimeOffset.MaxValue, so the header never
    // expires by time.
    return new CheckoutCatalogue(
        new SnapshotHeader("JALNOVEX_LOCAL_QA", "jalnovex-" + digest[..16], readerScope, digest,
            items.Count, DateTimeOffset.MaxValue),
        items);
}
}
/// <summary>
/// Holds the device bearer and operator token for one ReaderScope until Expires.
/// </summary>
public sealed class CatalogueTokens(
    ReaderScope scope, string deviceBearer, string operatorToken, DateTimeOffset expires)
{
    public ReaderScope Scope { get; } = scope;
    public string DeviceBearer { get; } = deviceBearer;
    public string OperatorToken { get; } = operatorToken;
    public DateTimeOffset Expires { get; } = expires;
    /// <summary>
    /// Returns fixed text so the token values never appear when the object is formatted or logged.
    /// </summary>
    public override string ToString() => "CatalogueTokens[REDACTED]";
}
/// <summary>
/// Thrown by HttpCatalogueTransport when the server answers 404, 409 or 410 for a catalogue call.
/// </summary>
public sealed class CatalogueResnapshotRequiredException : InvalidOperationException
{
    public CatalogueResnapshotRequiredException()
        : base("CATALOGUE_RESNAPSHOT_REQUIRED_NO_V1_FALLBACK")
    {
    }
}
/// <summary>
/// The HTTP client for the v2 catalogue snapshot API. Each response is validated before it is
/// returned to the caller.
/// </summary>
public sealed class HttpCatalogueTransport : ICatalogueTransport, IDisposable
{
    /// <summary>
    /// Property names must match exactly, and any JSON member with no matching property fails
    /// deserialization.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };
    /// <summary>
    /// 8 MiB, enforced both on the declared Content-Length and on the bytes actually streamed.
    /// </summary>
    const int MaxBody = 8 * 1024 * 1024;
    const int CataloguePageSize = 1000;
    readonly HttpClient client;
    readonly ReaderScope expected;
    readonly ICatalogueTokenProvider tokens;
    readonly Func<DateTimeOffset> now;
    /// <summary>
    /// When true, Rows skips the commercial source checks on each proof.
    /// </summary>
    readonly bool synthetic;
    /// <summary>
    /// The production handler disables redirects, cookies, proxies and credentials. It limits
    /// connecting to 5 seconds and response headers to 16 KB.
    /// </summary>
    public HttpCatalogueTransport(ReaderScope expected, ICatalogueTokenProvider tokens)
        : this(new SocketsHttpHandler
              {
                  AllowAutoRedirect = false,
                  UseCookies = false,
                  UseProxy = false,
                  Credentials = null,
                  ConnectTimeout = TimeSpan.FromSeconds(5),
                  MaxResponseHeadersLength = 16
              }, expected, tokens,
              static () => DateTimeOffset.UtcNow, false)
    {
    }
    HttpCatalogueTransport(
        HttpMessageHandler handler, ReaderScope expected,
        ICatalogueTokenProvider tokens, Func<DateTimeOffset> now, bool synthetic)
    {
        CatalogueDigest.Scope(expected);
        this.expected = expected;
        this.tokens = tokens;
        this.now = now;
        this.synthetic = synthetic;
        // The client timeout is disabled because Send sets its own 15-second limit for each call.
        client = new HttpClient(handler)
        {
            BaseAddress = new Uri("https://api.test.jallavan.example/"),
            Timeout = Timeout.InfiniteTimeSpan
        };
    }
    /// <summary>
    /// Lets tests supply a handler, a clock and the synthetic flag. Synthetic defaults to true,
    /// which skips the proof-source checks.
    /// </summary>
    public static HttpCatalogueTransport ForOfflineTests(
        HttpMessageHandler intercept, ReaderScope scope, ICatalogueTokenProvider tokens,
        Func<DateTimeOffset> now, bool allowSynthetic = true)
        => new(intercept, scope, tokens, now, allowSynthetic);
    /// <summary>
    /// Each public call must pass the exact scope the transport was built with.
    /// </summary>
    void Scope(ReaderScope s)
    {
        if (s != expected) throw new UnauthorizedAccessException(
            "HTTP_EXPECTED_SCOPE_MISMATCH");
    }
    /// <summary>
    /// Reads the provider on every request, so the provider can swap tokens between calls. Both
    /// tokens must be non-blank and free of control characters, at most 2048 and 256 characters
    /// long, and the session must not have expired.
    /// </summary>
    CatalogueTokens Credentials()
    {
        var pair = tokens.Current();
        if (pair.Scope != expected || pair.Expires <= now()
            || new[] { pair.DeviceBearer, pair.OperatorToken }.Any(
                v => string.IsNullOrWhiteSpace(v) || v.Any(char.IsControl))
            || pair.DeviceBearer.Length > 2048 || pair.OperatorToken.Length > 256)
            throw new UnauthorizedAccessException("CANONICAL_SESSION_REQUIRED");
        return pair;
    }
    /// <summary>
    /// ExpiresAt must fall in (now, now + 5 minutes]. The digest must be 64 hex digits, and Count
    /// must lie between 0 and 200000.
    /// </summary>
    void Header(SnapshotHeader h)
    {
        if (h.Scope != expected || h.Contract != "catalogue-projection-v2"
            || !h.SnapshotId.StartsWith("cat2:", StringComparison.Ordinal)
            || h.Count is < 0 or > 200000
            || h.Digest.Length != 64 || !h.Digest.All(Uri.IsHexDigit)
            || h.ExpiresAt <= now() || h.ExpiresAt > now().AddMinutes(5))
            throw new InvalidDataException("HTTP_SNAPSHOT_HEADER_INVALID");
    }
    /// <summary>
    /// Each row must be a PRODUCT with a non-empty id and positive version. Its payload must be
    /// duplicate-free JSON with the expected projection schema.
    /// </summary>
    void Rows(IEnumerable<Row> rows)
    {
        foreach (var r in rows)
        {
            if (r.Kind != "PRODUCT"
                || r.Id == Guid.Empty || r.Version <= 0)
                throw new InvalidDataException("PROJECTED_PRODUCT_REQUIRED");
            using var document = JsonDocument.Parse(r.Payload);
            StrictJson.NoDuplicates(document.RootElement);
            var root = document.RootElement;
            var projection = root.GetProperty("ProjectionSchema");
            if (projection.GetString() != "legacy-product-projection-v1")
                throw new InvalidDataException("PROJECTION_SCHEMA_MISMATCH");
            if (!synthetic)
            {
                var input = root.GetProperty("ProjectionInput");
                foreach (var proof in new[]
                {
                    "PriceProof", "VatProof", "DrsProof", "StockProof", "MetadataProof"
                })
                {
                    // Each of the five proofs must carry a Source of 1 or 2. A missing property
                    // throws KeyNotFoundException instead.
                    projection = input.GetProperty(proof);
                    projection = projection.GetProperty("Source");
                    if (projection.GetInt32() is not (1 or 2))
                        throw new InvalidDataException(
                            "APPROVED_COMMERCIAL_SOURCE_REQUIRED");
                }
            }
        }
    }
    async Task<T> Send<T>(HttpMethod method, string path, CancellationToken ct)
    {
        // Credentials are checked first, so a bad session throws before any network traffic.
        var pair = Credentials();
        // The linked source cancels on the caller's token or after 15 seconds, whichever comes
        // first. That limit covers sending, reading headers and streaming the body.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        ct = timeout.Token;
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", pair.DeviceBearer);
        request.Headers.Add("X-Jallavan-Operator-Token", pair.OperatorToken);
        request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
        request.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
                "application/json"));
        // Reading only the headers first lets the status and size checks run before the body is
        // downloaded.
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(
                "HTTP_CATALOGUE_AUTH_REJECTED");
        // These statuses require a new snapshot; the code does not retry on them.
        if (response.StatusCode is HttpStatusCode.NotFound
            or HttpStatusCode.Conflict
            or HttpStatusCode.Gone)
            throw new CatalogueResnapshotRequiredException();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                "HTTP_CATALOGUE_STATUS_" + ((int)response.StatusCode));
        // MediaType ignores parameters, so "application/json; charset=utf-8" passes. A missing
        // Content-Length passes here and is bounded by the read loop.
        if (response.Content.Headers.ContentType?.MediaType != "application/json"
            || response.Content.Headers.ContentLength > MaxBody)
            throw new InvalidDataException("HTTP_CONTENT_TYPE_OR_BOUND");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var bytes = new byte[8192];
        // Copies the body in 8 KB chunks and stops as soon as the total would exceed MaxBody. With
        // 8388608 bytes already buffered, a further 1-byte chunk throws.
        while (true)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(), ct);
            if (read == 0) break;
            if (buffer.Length + read > MaxBody)
                throw new InvalidDataException("HTTP_BODY_BOUND");
            buffer.Write(bytes, 0, read);
        }
        ct.ThrowIfCancellationRequested();
        var body = buffer.ToArray();
        // Parsing into a document first lets duplicate keys be rejected before typed
        // deserialization, which would otherwise accept them silently.
        using var document = JsonDocument.Parse(body,
            new JsonDocumentOptions { MaxDepth = 32 });
        StrictJson.NoDuplicates(document.RootElement);
        // A body of literal null deserializes to null and is rejected.
        var value = JsonSerializer.Deserialize<T>(body, Json);
        return value ?? throw new InvalidDataException("HTTP_JSON_REQUIRED");
    }
    /// <summary>
    /// Opens a snapshot with a POST and returns its header only after validation.
    /// </summary>
    public async Task<SnapshotHeader> Begin(ReaderScope s, CancellationToken ct)
    {
        Scope(s);
        var values = await Send<SnapshotHeader>(
            HttpMethod.Post, "api/v2/catalogue/snapshots", ct);
        Header(values);
        return values;
    }
    /// <summary>
    /// Requests up to 1000 rows from offset. The reply must echo the same snapshot id and offset,
    /// or it is rejected.
    /// </summary>
    public async Task<Page> Read(
        ReaderScope s, string id, int offset, CancellationToken ct)
    {
        Scope(s);
        if (offset < 0) throw new InvalidDataException("PAGE_OFFSET_INVALID");
        var page = await Send<Page>(HttpMethod.Get,
            "api/v2/catalogue/snapshots/" + Uri.EscapeDataString(id)
            + "?offset=" + offset + "&size=" + CataloguePageSize, ct);
        Header(page.Header);
        if (page.Header.SnapshotId != id || page.Offset != offset
            || page.Items.Count > CataloguePageSize)
            throw new InvalidDataException("HTTP_PAGE_ID_ORDER_BOUND");
        Rows(page.Items);
        return page;
    }
    /// <summary>
    /// Asks the server for changes since snapshot id. Both headers must be valid and the From
    /// header must name id.
    /// </summary>
    public async Task<Delta> Refresh(
        ReaderScope s, string id, CancellationToken ct)
    {
        Scope(s);
        var values = await Send<Delta>(HttpMethod.Post,
            "api/v2/catalogue/snapshots/" + Uri.EscapeDataString(id)
            + "/refresh", ct);
        Header(values.From);
        Header(values.To);
        if (values.From.SnapshotId != id)
            throw new InvalidDataException("HTTP_DELTA_BASE_MISMATCH");
        // Validates the Value of every change with the same rules as page rows.
        Rows(values.Changes.Select(x => x.Value));
        return values;
    }
    /// <summary>
    /// Disposing the client also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => client.Dispose();
}
/// <summary>
/// Connects a tester session to the HTTP catalogue transport for bootstrap.
/// </summary>
public static class CandidateCatalogueConnection
{
    /// <summary>
    /// Reads the tester's tokens and expiry from environment variables and returns a provider that
    /// always yields them.
    /// </summary>
    internal static ICatalogueTokenProvider ReadTesterSession(ReaderScope scope)
    {
        CatalogueDigest.Scope(scope);
        var device = Environment.GetEnvironmentVariable(
            "JALLAVAN_PILOT_DEVICE_BEARER");
        var @operator = Environment.GetEnvironmentVariable(
            "JALLAVAN_PILOT_OPERATOR_TOKEN");
        // Both token variables are cleared for this process before validation, so they are removed
        // even when the session is rejected. The expiry variable is left in place.
        Environment.SetEnvironmentVariable("JALLAVAN_PILOT_DEVICE_BEARER", null);
        Environment.SetEnvironmentVariable("JALLAVAN_PILOT_OPERATOR_TOKEN", null);
        // Expiry is parsed with the current culture and must lie in the future.
        if (string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(@operator)
            || !DateTimeOffset.TryParse(
                Environment.GetEnvironmentVariable(
                    "JALLAVAN_PILOT_SESSION_EXPIRES"),
                out var expires) || expires <= DateTimeOffset.UtcNow)
            throw new UnauthorizedAccessException("TESTER_SESSION_REQUIRED");
        return new TesterSession(new CatalogueTokens(scope, device, @operator, expires));
    }
    /// <summary>
    /// Fails before any request when the session's scope differs from expected. The transport is
    /// not disposed here.
    /// </summary>
    public static async Task Bootstrap(
        ReaderScope expected, ICatalogueTokenProvider session,
        HttpCatalogueTransport transport, CancellationToken ct = default)
    {
        var credentials = session.Current();
        if (credentials.Scope != expected)
            throw new UnauthorizedAccessException("LOCAL_EXPECTED_SESSION_SCOPE");
        // Both observations are marked true and expire with the session credentials.
        var admission = new Admission(
            expected, new DeviceObservation(expected, true, credentials.Expires),
            new OperatorObservation(expected.TenantId, expected.OperatorId,
                true, true, credentials.Expires));
        var client = new CatalogueClient(transport,
            new CatalogueStore(CandidatePaths.Root), admission,
            static () => DateTimeOffset.UtcNow);
        await client.Bootstrap(ct);
    }
    /// <summary>
    /// Returns the same tokens on every call, so they are never refreshed.
    /// </summary>
    sealed record TesterSession(CatalogueTokens Tokens) : ICatalogueTokenProvider
    {
        public CatalogueTokens Current() => Tokens;
    }
}
