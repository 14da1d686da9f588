/*
 * Holds an issued credential's identifier, one-time secret and expiry as an immutable record.
 */
namespace Jallavan.Application;

public sealed record IssuedDeviceCredential(string CredentialId, string OneTimeSecret, DateTimeOffset ValidUntilUtc);
