namespace Jallavan.M1Qa;

/// <summary>Where an evidence value came from.</summary>
public enum EvidenceSource
{
    /// <summary>
    /// Source kinds are labels only; these records attach no ranking or validation rule to any of
    /// them.
    /// </summary>
    ScopedReceipt,

    Kassabon,

    OperatorAttested,

    Default,

    NoVerifiedValue,
}

/// <summary>
/// One value's own proof: who/where/when it was observed and from what kind
/// of evidence. Attached per field, never to the whole product.
/// </summary>
public sealed record Proof(Guid TenantId, Guid StoreId, EvidenceSource Source,
    string? ReceiptId, DateTimeOffset ObservedAt);
