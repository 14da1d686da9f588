/*
 * Immutable records that carry a provisioning request, including its list of product mappings and
 * operation identifiers, and the result returned for it.
 */
using System;
using System.Collections.Generic;

namespace Jallavan.Application;

/// <summary>
/// The external variation id is nullable, so a mapping may name only an external product with no
/// variation.
/// </summary>
public sealed record TesterCommerceMappingPlan(Guid ProductId, long ExternalProductId, long? ExternalVariationId, string Sku, Guid OperationId);
/// <summary>
/// Each mapping in the list becomes one mapping plan, and the result counts them.
/// </summary>
public sealed record ProvisionTesterCommerceCommand(Guid TenantId, Guid FulfilmentStoreId, string Key, string Name, string BaseUrl, string ApiSecretReference, string WebhookSecretReference, string CredentialFingerprint, Guid ChannelOperationId, Guid CredentialOperationId, IReadOnlyList<TesterCommerceMappingPlan> Mappings, string Actor);
public sealed record TesterCommerceProvisioningResult(Guid ChannelId, bool Replayed, int MappingCount, string BaseUrl);
