namespace Jallavan.M1Qa;

/// <summary>
/// One value's own proof: who/where/when it was observed and from what kind
/// of evidence. Attached per field, never to the whole product.
/// </summary>
public sealed record Proof(Guid TenantId, Guid StoreId, EvidenceSource Source,
    string? ReceiptId, DateTimeOffset ObservedAt);
