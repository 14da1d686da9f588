/*
 * Declares immutable value-compared records for queuing a web publication, claiming one for an
 * attempt, and webhook authentication input.
 */
namespace Jallavan.Application;

using Jallavan.Domain;

public sealed record QueueWebPublicationCommand(
    Guid TenantId,
    Guid ChannelId,
    WebPublicationKind Kind,
    string AggregateKey,
    string PayloadJson,
    Guid OperationId);

public sealed record WebPublicationClaim(
    Guid PublicationId,
    WebPublicationKind Kind,
    string AggregateKey,
    string PayloadJson,
    int AttemptNumber);

/// <summary>
/// Now and MaxAge are passed in as values, so the caller supplies the clock.
/// </summary>
public sealed record WebhookAuthenticationInput(
    string Secret,
    string SuppliedSignature,
    string Timestamp,
    string DeliveryId,
    ReadOnlyMemory<byte> Body,
    DateTimeOffset Now,
    TimeSpan MaxAge);
