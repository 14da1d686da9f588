/*
 * Pairs a consumer key with its secret in one record.
 */
namespace Jallavan.Application;

public sealed record CommerceCredentialMaterial(string ConsumerKey, string ConsumerSecret);
