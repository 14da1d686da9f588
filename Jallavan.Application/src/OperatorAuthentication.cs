/*
 * Resolves the point-of-sale capabilities an operator holds and carries them on the
 * authenticated-operator record. A converter serializes that set and accepts only the known
 * capability keys. Resolve starts from the role's defaults and then applies per-key overrides. The
 * converter enforces the same two-key vocabulary on the wire, so a resolved set round-trips
 * through JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Jallavan.Domain;

namespace Jallavan.Application;

public static class OperatorCapabilities
{
    public const string SoftwareUpdate = "POS_SOFTWARE_UPDATE";
    public const string Remediation = "POS_REMEDIATION";
    public static bool Known(string? key) => key is SoftwareUpdate or Remediation;
    public static IReadOnlySet<string> Resolve(
        PlatformRole role,
        IReadOnlyDictionary<string, bool> overrides)
    {
        // An undefined role value, such as an out-of-range integer cast to the enum, is rejected,
        // and so is any override key outside the two known keys; neither is silently ignored.
        if (!Enum.IsDefined(role) || overrides.Keys.Any(x => !Known(x))) throw new UnauthorizedAccessException("OPERATOR_POLICY_INVALID");
        var values = new HashSet<string>(StringComparer.Ordinal);
        // Only the STAFF role starts with both capabilities. Every other role starts empty.
        if (role is PlatformRole.STAFF)
        {
            values.Add(SoftwareUpdate); values.Add(Remediation);
        }
        // Overrides run after the defaults, so they win. STAFF with {POS_REMEDIATION: false}
        // yields {POS_SOFTWARE_UPDATE}, and any other role with {POS_SOFTWARE_UPDATE: true} yields
        // just that key. Dictionary keys are unique, so the order of the overrides does not affect
        // the result.
        foreach (var (key, enabled) in overrides)
            if (enabled) values.Add(key);
            else values.Remove(key);
        return values;
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record OperatorLoginRequest(string Login, string Password);

public sealed record AuthenticatedOperator(Guid OperatorId, Guid TenantId, Guid StoreId, Guid TerminalId, Guid DeviceId, Guid SessionId, DateTimeOffset ExpiresAtUtc, [property: JsonConverter(typeof(OperatorCapabilitySetConverter))] IReadOnlySet<string> Capabilities)
{
    /// <summary>
    /// Changes whenever the session is issued again (a new login gets a new expiry), so an intent
    /// frozen under one session is refused under the next.
    /// </summary>
    public long SessionVersion => ExpiresAtUtc.ToUnixTimeMilliseconds();
}

public sealed class OperatorCapabilitySetConverter : JsonConverter<IReadOnlySet<string>>
{
    public override IReadOnlySet<string> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var values = JsonSerializer.Deserialize<string[]>(ref reader, options) ?? throw new JsonException("OPERATOR_CAPABILITIES_REQUIRED");
        // A null array fails as required, and duplicates are rejected rather than collapsed.
        // Because only two keys are known, more than two entries can never be valid.
        if (values.Length > 2 || values.Any(x => !OperatorCapabilities.Known(x)) || values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new JsonException("OPERATOR_CAPABILITIES_INVALID");
        return new HashSet<string>(values, StringComparer.Ordinal);
    }
    public override void Write(Utf8JsonWriter writer, IReadOnlySet<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Sorting ordinally makes the output stable regardless of the set's enumeration order.
        foreach (var item in value.Order(StringComparer.Ordinal)) writer.WriteStringValue(item);
        writer.WriteEndArray();
    }
}
