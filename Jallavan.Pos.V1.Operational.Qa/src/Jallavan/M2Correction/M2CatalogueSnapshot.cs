/*
 * Defines the records for catalogue snapshots, pages, changes and deltas, plus static helpers for
 * them. Rows are sorted by a kind:id key before their digest is taken, so callers feeding the same
 * distinct rows in another order get the same digest. Scope acts as a guard that accepts only
 * TESTER reader scopes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Jallavan.M2Correction;
/// <summary>Snapshot header bound to a reader scope.</summary>
public sealed record SnapshotHeader(
    string Contract,
    string SnapshotId,
    ReaderScope Scope,
    string Digest,
    int Count,
    DateTimeOffset ExpiresAt);
/// <summary>Paginated snapshot page.</summary>
public sealed record Page(
    SnapshotHeader Header,
    int Offset,
    IReadOnlyList<Row> Items,
    int? NextOffset);
/// <summary>Keyed change between snapshots.</summary>
public sealed record Change(string Action, Row Value);
/// <summary>Delta between two snapshots.</summary>
public sealed record Delta(
    SnapshotHeader From,
    SnapshotHeader To,
    IReadOnlyList<Change> Changes);
/// <summary>Digest over rows ordered by kind then id (ordinal).</summary>
public static class CatalogueDigest
{
    public static string Key(Row r) => $"{r.Kind}:{r.Id:D}";
    /// <summary>
    /// The ordinal comparer keeps the sort, and therefore the digest, independent of culture
    /// settings.
    /// </summary>
    public static Row[] Ordered(IEnumerable<Row> rows) =>
        rows.OrderBy(Key, StringComparer.Ordinal).ToArray();
    public static string Hash(IEnumerable<Row> rows)
    {
        var ordered = Ordered(rows);
        // The whole ordered row array is serialized, so the digest reflects every serialized Row
        // property, not only the key.
        var json = JsonSerializer.Serialize(ordered);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }
    public static void Scope(ReaderScope s)
    {
        // The environment check is an exact, case-sensitive match, and any one of the five
        // identifiers being Guid.Empty also fails.
        if (s.Environment != "TESTER" || new[]
            {
                s.TenantId,
                s.StoreId,
                s.TerminalId,
                s.DeviceId,
                s.OperatorId
            }.Any(g => g == Guid.Empty))
        {
            // It throws instead of returning a result, so callers use Scope as a precondition
            // guard.
            throw new InvalidOperationException(
                "AUTHENTICATED_TESTER_READER_SCOPE_REQUIRED");
        }
    }
}
