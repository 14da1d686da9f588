using System.Text.Json;

namespace DorleNix;

/// <summary>
/// One queued change for the legacy back office: Kind is "product" (Id = EAN, After = the field
/// values the change leaves behind) or "sale" (Id = receipt id). Error stays empty until the server
/// refuses the change; ActorId is the signed-in user who made it.
/// </summary>
public sealed class PendingSync
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Json { get; set; } = "";
    public string Error { get; set; } = "";
    public long ActorId { get; set; }
    public Dictionary<string, JsonElement>? After { get; set; }
}

/// <summary>The legacy sync's cursor into the server's change feed, per terminal.</summary>
public sealed class SyncState
{
    public string TerminalId { get; set; } = "";
    public long Cursor { get; set; }
}

/// <summary>The last field values and version the server confirmed for one EAN.</summary>
public sealed class ProductBaseline
{
    public string Ean { get; set; } = "";
    public long Version { get; set; }
    public Dictionary<string, JsonElement> Fields { get; set; } = new();
}
