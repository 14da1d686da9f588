/*
 * Holds a stored object's key, byte size, Sha256 string and MIME type.
 */
namespace Jallavan.Application;

public sealed record StoredObjectInfo(
    string Key,
    long SizeBytes,
    string Sha256,
    string MimeType);
