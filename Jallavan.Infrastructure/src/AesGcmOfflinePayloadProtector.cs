/*
 * Encrypts offline payloads with AES-GCM under a copied 256-bit key. Protect emits a version byte,
 * a random 12-byte nonce, the 16-byte tag and then the ciphertext; Unprotect parses that layout
 * and needs the same associated data that Protect was given.
 */
namespace Jallavan.Infrastructure;

using System.Security.Cryptography;
using Jallavan.Application;

public sealed class AesGcmOfflinePayloadProtector(byte[] key) : IOfflinePayloadProtector, IDisposable
{
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] key = key.Length is 32
        ? key.ToArray()
        : throw new ArgumentException("OFFLINE_QUEUE_KEY_MUST_BE_256_BITS", nameof(key));

    public byte[] Protect(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // A fresh random nonce per call keeps nonces from repeating under the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var ciphertext = new byte[plaintext.Length];
        using var aead = new AesGcm(key, TagSize);
        aead.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        var result = new byte[1 + nonce.Length + tag.Length + ciphertext.Length];
        result[0] = Version;
        nonce.CopyTo(result, 1);
        // The tag starts at 1 + 12 = 13 and the ciphertext at 13 + 16 = 29, so 10 plaintext bytes
        // yield 39 output bytes.
        tag.CopyTo(result, 13);
        ciphertext.CopyTo(result, 29);
        return result;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> value, ReadOnlySpan<byte> associatedData)
    {
        // Fewer than 29 bytes cannot hold the header; a wrong tag or mismatched associated data
        // makes Decrypt throw.
        if (value.Length < 29 || value[0] != Version) throw new CryptographicException("OFFLINE_PAYLOAD_FORMAT_INVALID");
        var plaintext = new byte[value.Length - 29];
        using var aead = new AesGcm(key, TagSize);
        aead.Decrypt(value.Slice(1, NonceSize), value.Slice(29), value.Slice(13, TagSize), plaintext, associatedData);
        return plaintext;
    }

    /// <summary>
    /// Wipes only this instance's key copy.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(key);
}
