/*
 * Keeps stored objects in a process-memory dictionary. At write time it computes the same
 * uppercase SHA-256 hex that the upload path compares after reading the object's head. Contents
 * last only as long as the instance, and cancellation tokens are not consulted.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public sealed class InMemoryObjectStorage : IObjectStorage
{
    private readonly Dictionary<string, (byte[] Bytes, string MimeType, string Sha256)> objects = new(StringComparer.Ordinal);

    public Task PutAsync(string key, Stream content, string mimeType, CancellationToken cancellationToken = default)
    {
        // The whole stream is copied from its current position into a new array, and a put to an
        // existing key replaces the old entry.
        using var buffer = new MemoryStream();
        content.CopyTo(buffer);
        var bytes = buffer.ToArray();
        objects[key] = (bytes, mimeType, Convert.ToHexString(SHA256.HashData(bytes)));
        return Task.CompletedTask;
    }
    public Task<Stream> OpenReadAsync(string key, CancellationToken cancellationToken = default) =>
        objects.TryGetValue(key, out var o)
            ? Task.FromResult<Stream>(new MemoryStream(o.Bytes, writable: false))
            : throw new FileNotFoundException(key);
    public Task<StoredObjectInfo?> HeadAsync(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(objects.TryGetValue(key, out var o) ? new StoredObjectInfo(key, o.Bytes.LongLength, o.Sha256, o.MimeType) : null);
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        objects.Remove(key);
        return Task.CompletedTask;
    }
}
