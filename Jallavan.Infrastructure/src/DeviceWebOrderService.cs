/*
 * Serves a store device's access to web orders: a paged listing with keyset cursors, a
 * single-order lookup and state transitions. Each public method opens a context for the scope's
 * tenant from the factory and disposes it in a finally block. Listing and lookup both filter by
 * tenant and store, then pass the loaded orders to Project. Project loads their lines in one query
 * and builds observations with totals, parsed fulfilment details and the allowed next states.
 * Transitions are handed to EfWebOrderService, with the device recorded as the actor.
 */
using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class DeviceWebOrderService(ITenantDbContextFactory factory, IClock clock) : IDeviceWebOrderService
{
    private ITenantDbContextFactory _factory = factory;
    private Jallavan.Application.IClock _clock = clock;
    public async Task<WebOrderObservationPage> QueryAsync(DeviceScope scope, WebOrderObservationQuery query, CancellationToken ct = default)
    {
        // A missing page size becomes 25, and other values are clamped: 0 becomes 1 and 500
        // becomes 100.
        var size = Math.Clamp(query.PageSize ?? 25, 1, 100);
        // The cursor is decoded before a context is created, so a malformed cursor fails with
        // INVALID_CURSOR without opening a context.
        var start = Decode(query.Cursor);
        var db = _factory.Create(scope.TenantId);
        try
        {
            IQueryable<WebOrder> q = db.WebOrders.AsNoTracking().Where(x => x.TenantId == scope.TenantId && x.StoreId == scope.StoreId);
            // Parsing ignores case. Null or blank State fails TryParse and applies no filter,
            // while any other unparseable text throws.
            if (Enum.TryParse<WebOrderState>(query.State, true, out var state)) q = q.Where(x => x.State == state);
            else if (!string.IsNullOrWhiteSpace(query.State)) throw new ArgumentException("INVALID_WEB_ORDER_STATE");
            if (!string.IsNullOrWhiteSpace(query.Search))
            {
                var term = query.Search.Trim();
                if (term.Length > 128) throw new ArgumentException("INVALID_SEARCH");
                q = q.Where(x => x.ExternalNumber.Contains(term) || x.ExternalOrderId.Contains(term));
            }
            // Keeps only rows after the cursor row in the descending order used below. Id breaks
            // ties between rows with equal OccurredAt, so rows are neither skipped nor repeated.
            if (start is not null) q = q.Where(x => x.OccurredAt < start.Value.When || (x.OccurredAt == start.Value.When && x.Id.CompareTo(start.Value.Id) < 0));
            // One extra row is fetched to detect a further page without a count query. With size
            // 25, getting 26 rows sets hasMore and the 26th row is dropped.
            var page = await q.OrderByDescending(x => x.OccurredAt).ThenByDescending(x => x.Id).Take(size + 1).ToListAsync(ct);
            var hasMore = page.Count > size;
            if (hasMore) page.RemoveAt(size);
            var items = await Project(db, page, ct);
            // The next cursor comes from the last kept row and is null when no further page
            // exists.
            return new(items, hasMore && page.Count > 0 ? Encode(page[^1].OccurredAt, page[^1].Id) : null, hasMore, _clock.UtcNow);
        }
        finally { await db.DisposeAsync(); }
    }
    public async Task<WebOrderObservation> GetAsync(DeviceScope scope, Guid orderId, CancellationToken ct = default)
    {
        var db = _factory.Create(scope.TenantId);
        try
        {
            // An order from another store or tenant gives the same not-found error as an unknown
            // id.
            var order = await db.WebOrders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == orderId && x.TenantId == scope.TenantId && x.StoreId == scope.StoreId, ct) ?? throw new KeyNotFoundException("WEB_ORDER_NOT_FOUND");
            return (await Project(db, [order], ct))[0];
        }
        finally { await db.DisposeAsync(); }
    }
    public async Task<WebOrderResult> TransitionAsync(DeviceScope scope, DeviceWebOrderTransition command, CancellationToken ct = default)
    {
        if (command.OrderId == Guid.Empty || command.OperationId == Guid.Empty || command.ExpectedVersion < 1) throw new ArgumentException("INVALID_WEB_ORDER_TRANSITION");
        var db = _factory.Create(scope.TenantId);
        try { return await new EfWebOrderService(db, _clock).TransitionAsync(new(scope.TenantId, command.OrderId, command.TargetState, command.OperationId, $"device:{scope.DeviceId:D}", command.OccurredAtUtc, scope.StoreId, command.ExpectedVersion, true), ct); }
        finally { await db.DisposeAsync(); }
    }
    private static async Task<IReadOnlyList<WebOrderObservation>> Project(FoundationDbContext db, IReadOnlyList<WebOrder> orders, CancellationToken ct)
    {
        var ids = orders.Select(x => x.Id).ToArray();
        // All lines for the page are fetched in a single query and then grouped in memory per
        // order.
        var lines = await db.WebOrderLines.AsNoTracking().Where(x => ids.Contains(x.OrderId)).ToListAsync(ct);
        return [.. orders.Select(o =>
        {
            var rows = lines.Where(x => x.OrderId == o.Id).Select(x => new WebOrderLineObservation(x.Sku, x.NameSnapshot, x.Quantity, x.PackageQuantity, x.UnitPriceBrutto, x.VatRate, x.DrsUnitFee, x.DrsQuantity, x.LineTotalBrutto)).ToArray();
            // The subtotal is recomputed from unit price times quantity, while the stored line
            // totals are summed separately at construction.
            var subtotal = rows.Sum(x => x.UnitPriceBrutto * x.Quantity);
            var drs = rows.Sum(x => x.DrsUnitFee * x.DrsQuantity);
            return new WebOrderObservation(o.Id, o.ExternalNumber, o.Currency, o.State, o.PaymentState, o.Version, o.OccurredAt, o.CustomerReference, Fulfilment(o.DeliverySnapshot), rows, subtotal, drs, rows.Sum(x => x.LineTotalBrutto), WebOrderLifecycle.AllowedTransitions(o.State));
        })];
    }
    private static WebOrderFulfilmentObservation Fulfilment(string json)
    {
        var raw = json;
        // Up to three passes unwrap delivery JSON that was stored as a JSON string. For example, a
        // string literal holding an object parses to a String root first, and its text is then
        // parsed again as an object.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.String) { raw = root.GetString() ?? ""; continue; }
                if (root.ValueKind == JsonValueKind.Object) return ReadFulfilment(root);
                break;
            }
            catch (JsonException)
            {
                // Only text starting with an escaped quote after a brace has its escaped quotes
                // replaced and is retried. Any other parse failure falls through to the unknown
                // result.
                if (!raw.StartsWith("{\\\"", StringComparison.Ordinal)) break;
                raw = raw.Replace("\\\"", "\"", StringComparison.Ordinal);
            }
        }
        return new("unknown", false, false, false, false);
    }
    private static WebOrderFulfilmentObservation ReadFulfilment(JsonElement r) => new(Value(r, "method"), Bool(r, "hasDeliveryDate"), Bool(r, "hasDeliverySlot"), Bool(r, "ageDeclared"), Bool(r, "invoiceRequested"));
    private static string Value(JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A value counts as true when it is JSON true, the integer 1, or the strings "true", "yes"
    /// (either ignoring case) or "1". Every other value, or a missing property, gives false.
    /// </summary>
    private static bool Bool(JsonElement r, string name) { if (!r.TryGetProperty(name, out var v)) return false; if (v.ValueKind == JsonValueKind.True) return true; if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n == 1; if (v.ValueKind != JsonValueKind.String) return false; var s = v.GetString(); return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1" || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// The cursor is Base64 over UTC ticks in invariant digits, a pipe, then the id in D format.
    /// </summary>
    private static string Encode(DateTimeOffset when, Guid id) { var raw = $"{when.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{id:D}"; return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw)); }
    private static (DateTimeOffset When, Guid Id)? Decode(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor)) return null;
        try
        {
            var parts = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cursor)).Split('|');
            // NumberStyles.None rejects signs and whitespace in the ticks. Any wrong part count,
            // bad number, bad Guid or invalid Base64 becomes INVALID_CURSOR.
            if (parts.Length != 2 || !long.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var ticks) || !Guid.TryParse(parts[1], out var id)) throw new FormatException();
            return (new DateTimeOffset(ticks, TimeSpan.Zero), id);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { throw new ArgumentException("INVALID_CURSOR"); }
    }
}
