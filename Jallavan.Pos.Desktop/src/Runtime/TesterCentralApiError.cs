/*
 * Turns failed Tester Central HTTP responses into TesterCentralApiException and maps errors to
 * Hungarian user messages and short reference strings. EnsureSuccessAsync reads the error body,
 * takes a code from JSON or short plain text, falls back to HTTP_<status>, and runs both code and
 * correlation id through SafeToken before throwing. UserMessage then picks text by the exception's
 * Code, or by Message for any other exception. SafeReference builds a compact status · code ·
 * trace string from the same data.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Jallavan.Pos.Desktop.Runtime;

public static class TesterCentralApiError
{
    /// <summary>
    /// API exceptions are matched on Code, all others on Message, so other exceptions whose message
    /// is a bare code string also get specific text; an unknown code in either branch gets that
    /// branch's generic text. The HTTP_ codes come from the fallback in EnsureSuccessAsync.
    /// </summary>
    public static string UserMessage(Exception error) => error switch
    {
        TesterCentralApiException api => api.Code switch
        {
            "VERSION_CONFLICT" => "A terméket egy másik művelet már módosította. Nyissa meg újra, ellenőrizze az új verziót, majd mentse ismét.",
            "BARCODE_ALREADY_OWNED" => "A vonalkód már egy másik termékhez vagy kiszereléshez tartozik. A hozzárendelést nem módosítottuk.",
            "BARCODE_PACKAGE_QUANTITY_INVALID" => "A lốc/két mennyisége 1-nél nagyobb egész szám legyen.",
            "BARCODE_MAPPING_INVALID" => "A vonalkód-szerepek vagy mennyiségi szorzók érvénytelenek. Pontosan egy UNIT kód szükséges.",
            "PRODUCT_NOT_FOUND" => "A termék már nem található a Tester Central katalógusban. Frissítse a terméklistát.",
            "DRS_CONFIGURATION_INVALID" => "A DRS beállítás hiányos vagy ellentmondásos. Válasszon érvényes DRS konfigurációt.",
            "TAX_CLASS_INVALID" => "A kiválasztott ÁFA-osztály nem aktív. Válasszon aktív ÁFA-osztályt.",
            "CATEGORY_INVALID" => "A kiválasztott kategória nem aktív. Válasszon aktív kategóriát.",
            "HTTP_429" => "A Tester Central túl sok kérést kapott. Várjon röviden, majd próbálja újra; a változás nem lett mentve.",
            "HTTP_502" or "HTTP_503" or "HTTP_504" => "A Tester Central átmenetileg nem érhető el. A változás nem lett mentve.",
            "IDEMPOTENCY_KEY_REUSE_MISMATCH" => "A mentési művelet azonosítója eltérő tartalommal már fel lett használva.",
            "ACTIVE_CASH_SESSION_REQUIRED" => "Ehhez a pénztárhoz nincs aktív műszak. Nyissa meg a Pénztár menüt, indítsa el a műszakot, majd próbálja újra.",
            "CART_NOT_ACTIVE" => "A fizetési kosár már nem aktív. A kosár változatlan maradt; nyisson új fizetést.",
            "CART_EMPTY" => "A fizetési kosár üres.",
            "CART_SETTLEMENT_STALE" => "A kosár ára vagy kedvezménye időközben megváltozott. Ellenőrizze az összeget, majd próbálja újra.",
            "PAYMENT_SETTLEMENT_MISMATCH" => "A fizetési összeg nem egyezik a kosár végösszegével.",
            "PRODUCT_PRICING_NOT_ELIGIBLE" => "A kosár egyik terméke vagy ár-pillanatképe már nem értékesíthető.",
            "VAT_RATE_UNAVAILABLE" => "A kosár egyik termékéhez nincs érvényes ÁFA-kulcs.",
            "DISCOUNT_EVIDENCE_INVALID" or "CART_PRICING_PORTIONS_INVALID" => "A kosár ár- vagy kedvezményfelosztása érvénytelen.",
            "POS_SALE_TOTAL_CHANGED" => "A fizetendő összeg a fizetés közben megváltozott. Ellenőrizze a kosarat, majd erősítse meg újra.",
            "OPEN_ITEM_POLICY_NOT_CONFIGURED" => "Ehhez a nyitott tételhez nincs aktív Tester értékesítési szabály.",
            "OPEN_ITEM_AGE_AUTHORITY_MISMATCH" => "A nyitott tétel korhatár-beállítása nem egyezik a Tester szabállyal.",
            "PROMOTION_RESERVATION_EXPIRED" => "Az akciós foglalás lejárt. Ellenőrizze az új árat, majd erősítse meg újra.",
            _ => "A Tester Central nem fogadta el a műveletet."
        },
        _ => error.Message switch
        {
            "LEGACY_MULTIPLE_PACKAGE_MAPPINGS_REQUIRE_ADVANCED_HANDLING" =>
                "A termékhez több eltérő PACK/CASE kód tartozik. Az adatokat megőriztük; haladó migráció szükséges.",
            "PACKAGE_BARCODE_REQUIRED" => "A lốc/két vonalkód megadása kötelező.",
            "PACKAGE_QUANTITY_MUST_BE_INTEGER_GREATER_THAN_ONE" => "A lốc/két mennyisége 1-nél nagyobb egész szám legyen.",
            "BARCODE_DUPLICATE_WITHIN_PRODUCT" => "Ugyanaz a vonalkód nem használható több szerepben ezen a terméken.",
            "TESTER_LOCAL_SALE_AUTHORITY_REQUIRED" => "A helyi értékesítési jogosultság még nem áll készen. A kosár megmaradt; ellenőrizze a műszak és a helyi adatállapot jelzését.",
            "OFFLINE_GENERIC_POLICY_AUTHORITY_MISSING" => "A nyitott tétel helyi szabálya hiányzik. Frissítse a Tester helyi jogosultságot; a kosár megmaradt.",
            "OFFLINE_GENERIC_POLICY_AUTHORITY_STALE" => "A nyitott tétel helyi szabálya megváltozott. Frissítse a Tester helyi jogosultságot; a kosár megmaradt.",
            _ => "A művelet nem fejeződött be."
        }
    };

    /// <summary>
    /// Returns without reading the body on success; on any failure status it always throws.
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(ct);
        // E.g. a 503 with an empty body gives no extracted code, so the code becomes HTTP_503,
        // which UserMessage maps to its unavailable text.
        var code = Extract(body) ?? $"HTTP_{(int)response.StatusCode}";
        // Only the first X-Correlation-ID value is kept; without the header the exception gets no
        // trace id.
        string? traceId = response.Headers.TryGetValues("X-Correlation-ID", out var values)
            ? values.FirstOrDefault()
            : null;
        // SafeToken returns null for a code that is only whitespace, such as a blank JSON string
        // value, hence the second HTTP_<status> fallback.
        throw new TesterCentralApiException(
            response.StatusCode,
            SafeToken(code) ?? $"HTTP_{(int)response.StatusCode}",
            SafeToken(traceId));
    }

    /// <summary>
    /// API errors give status and code, plus the trace id when present, e.g. 409 ·
    /// VERSION_CONFLICT; an HttpRequestException with a status gives HTTP_&lt;status&gt;; anything
    /// else gives its sanitized message or, if that is blank, its type name in upper case.
    /// </summary>
    public static string SafeReference(Exception error) => error switch
    {
        TesterCentralApiException api => string.IsNullOrEmpty(api.TraceId)
            ? $"{(int)api.ResponseStatusCode} · {api.Code}"
            : $"{(int)api.ResponseStatusCode} · {api.Code} · {api.TraceId}",
        HttpRequestException http when http.StatusCode is { } status => $"HTTP_{(int)status}",
        _ => SafeToken(error.Message) ?? error.GetType().Name.ToUpperInvariant()
    };

    /// <summary>
    /// Returns null for a blank body, so the caller uses HTTP_&lt;status&gt;.
    /// </summary>
    private static string? Extract(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The names are tried in this order and only string values count, so a numeric code
            // property is skipped in favour of the next name.
            foreach (var name in new[]{"code", "errorCode", "title", "detail"})
                if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
        }
        catch (JsonException)
        {
        }

        // Non-JSON bodies, and JSON without a matching string property, become the code only when
        // at most 160 characters long; longer bodies give null and the caller falls back to
        // HTTP_<status>.
        return body.Length <= 160 ? body : null;
    }

    private static string? SafeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Each run of characters other than letters, digits, underscore, dot, colon and hyphen
        // becomes one underscore, e.g. "Bad request!" becomes Bad_request_.
        var cleaned = Regex.Replace(value.Trim(), "[^A-Za-z0-9_.:-]+", "_", RegexOptions.CultureInvariant);
        // Results longer than 96 characters are cut to their first 96.
        return cleaned.Length <= 96 ? cleaned : cleaned[..96];
    }
}
