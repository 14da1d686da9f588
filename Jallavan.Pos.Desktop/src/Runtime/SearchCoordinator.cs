/*
 * Runs product searches so that only the newest call's result comes back. Each call bumps a shared
 * generation counter and swaps its own linked token source into _active, then cancels and disposes
 * the one it replaced. A call that was superseded or cancelled returns an empty list. The cache
 * keeps loaded byte arrays by ordinal key and drops the earliest inserted keys once it holds more
 * than its capacity.
 */
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed class SearchCoordinator
{
    private readonly IProductSearchService service;
    private long _generation;
    private CancellationTokenSource? _active;
    public SearchCoordinator(IProductSearchService service) => this.service = service;
    public async Task<IReadOnlyList<ProductSearchItem>> SearchLatestAsync(ProductSearchRequest request, CancellationToken cancellationToken = default)
    {
        long generation = Interlocked.Increment(ref _generation);
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationTokenSource? previous = Interlocked.Exchange(ref _active, linked);
        previous?.Cancel(); previous?.Dispose();
        try
        {
            var result = await service.SearchAsync(request, linked.Token);
            // A newer call may have started while this one awaited, so a result whose generation
            // is no longer the latest is discarded as empty.
            return generation == Volatile.Read(in _generation) ? result : Array.Empty<ProductSearchItem>();
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { return Array.Empty<ProductSearchItem>(); }
        finally { if (ReferenceEquals(Interlocked.CompareExchange(ref _active, null, linked), linked)) linked.Dispose(); }
    }
}
public sealed class BoundedImageCache
{
    private readonly int capacity;
    private readonly Dictionary<string, byte[]> _items;
    private readonly Queue<string> _order;
    public BoundedImageCache(int capacity) { this.capacity = capacity; _items = new Dictionary<string,byte[]>(StringComparer.Ordinal); _order = new Queue<string>(); }
    public int Count => _items.Count;
    public byte[] GetOrAdd(string key, Func<byte[]> load)
    {
        if (_items.TryGetValue(key, out var cached)) return cached;
        // Eviction follows insertion order only, and cache hits do not reorder keys. With capacity
        // 2, adding a, b, c removes a. With capacity 0, the new value is evicted at once but is
        // still returned.
        byte[] value = load(); _items[key] = value; _order.Enqueue(key);
        while (_items.Count > capacity) _items.Remove(_order.Dequeue());
        return value;
    }
}
