namespace Jallavan.M1Qa;

/// <summary>
/// The tenant/store/time window a build is valid for.
/// </summary>
public sealed record Scope(Guid TenantId, Guid StoreId, DateTimeOffset AsOf, TimeSpan MaxAge,
    string Currency);
