/*
 * Holds one fixed batch identifier and a frozen set of twelve sale identifiers, plus a predicate
 * that accepts only one exact device scope.
 */
using System.Collections.Frozen;
using Jallavan.Application;

namespace DorleNix;

/// <summary>
/// Exact recovery policy for a fixed batch of 12 sales, scoped to a single device.
/// </summary>
internal static partial class Exact12RecoveryPolicy
{
    internal static readonly Guid BatchId = Guid.Parse("d6d04263-0012-4000-8000-000000000001");
    /// <summary>
    /// Parsed once when the type initializes, so a malformed entry would throw on first use of the
    /// class; the frozen set gives read-only membership checks.
    /// </summary>
    internal static readonly IReadOnlySet<Guid> SaleIds = new[]
    {
        "01a0c90c-6f92-774d-904f-f2419214ab62",
        "01a0d3de-3639-7802-987e-67bb49c566dd",
        "01a0d3de-3719-7673-9d6b-ffdde39a8a38",
        "01a0d3f8-90ae-7494-a309-b607aa6759d9",
        "01a0d3f8-9169-79d4-b1ea-40052c89428c",
        "01a0d40b-bfb8-73f1-86dd-e9dc4cd49205",
        "01a0d40b-c44b-7b6f-9328-d88b5e70c501",
        "01a0d41d-96d4-7e5e-baea-c07332763b34",
        "01a0e2d2-abda-78f6-a3c0-470faf9b57f1",
        "01a0e2db-7df8-78f6-9dc4-b24928ac04d3",
        "01a0e2db-8249-74b9-9282-4894549ac37f",
        "01a0e6e7-a16e-7578-9a6f-b2d2db70199b"
    }.Select(Guid.Parse).ToFrozenSet();

    /// <summary>
    /// A null scope yields false rather than throwing; all four identifiers must match, so a
    /// differing DeviceId alone excludes the scope.
    /// </summary>
    internal static bool Applies(DeviceScope d) => d is not null
        && d.TenantId == Guid.Parse("01a09fa2-5e71-79b3-bb33-8f0bc25a4406")
        && d.StoreId == Guid.Parse("01a09fa2-5e72-7234-8a1a-3b216ee8b368")
        && d.TerminalId == Guid.Parse("01a09fa2-5e72-7a84-848a-2a7ace60f0c1")
        && d.DeviceId == Guid.Parse("01a0a4c2-7134-7048-a45f-524bc44bf352");
}
