/*
 * Defines the product search modes and the commerce commands. CommerceCredentialMaterial and
 * CommerceCredentialPair have the same two string fields but are distinct record types, so values
 * of one do not convert to the other implicitly.
 */
using System.Buffers;
using Jallavan.Domain;

namespace Jallavan.Application;

public enum ProductSearchMode
{
    SALES,
    MANAGEMENT
}

public sealed record CommerceCredentialMaterial(string ConsumerKey, string ConsumerSecret);
public sealed record CommerceCredentialPair(string ConsumerKey, string ConsumerSecret);
public sealed record ConfigureCommerceChannelCommand(Guid TenantId, Guid StoreId, string BaseUrl, string ConsumerKeyReference, string ConsumerSecretReference, string WebhookSecretReference, CommerceCredentialPair? Credentials, string ActorLogin, Guid OperationId, string Key, string Name);
public sealed record MapCommerceProductCommand(Guid TenantId, Guid StoreId, Guid ChannelId, Guid ProductId, long ExternalProductId, long? ExternalVariationId, string Sku, Guid OperationId);
