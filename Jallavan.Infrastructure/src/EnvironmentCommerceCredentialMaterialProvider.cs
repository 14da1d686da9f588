/*
 * Resolves an "env:NAME" secret reference to commerce credential material by reading environment
 * variable NAME and parsing it as JSON. It returns null instead of throwing whenever the
 * reference, the variable or its content is unusable.
 */
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>Environment materialiser for commerce credentials. Raw material is never persisted.</summary>
public sealed class EnvironmentCommerceCredentialMaterialProvider : ICommerceCredentialMaterialProvider
{
    public ValueTask<CommerceCredentialMaterial?> GetAsync(string secretReference, CancellationToken ct = default)
    {
        // Only references with the exact "env:" prefix and a non-empty name after it are read, so
        // "env:" alone returns null.
        if (!secretReference.StartsWith("env:", StringComparison.Ordinal) || secretReference.Length == "env:".Length)
            return ValueTask.FromResult<CommerceCredentialMaterial?>(null);
        var raw = Environment.GetEnvironmentVariable(secretReference["env:".Length..]);
        if (string.IsNullOrWhiteSpace(raw))
            return ValueTask.FromResult<CommerceCredentialMaterial?>(null);
        try
        {
            var material = System.Text.Json.JsonSerializer.Deserialize<CommerceCredentialMaterial>(raw, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The consumer key must start with "ck_" and the secret with "cs_", otherwise the
            // parsed material is discarded as null.
            return ValueTask.FromResult<CommerceCredentialMaterial?>(material is not null && material.ConsumerKey.StartsWith("ck_", StringComparison.Ordinal) && material.ConsumerSecret.StartsWith("cs_", StringComparison.Ordinal) ? material : null);
        }
        catch (System.Text.Json.JsonException) { return ValueTask.FromResult<CommerceCredentialMaterial?>(null); }
    }
}
