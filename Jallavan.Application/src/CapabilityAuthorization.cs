/*
 * Throws when a caller may not run an administrative feature operation, checking role or actor
 * type and a reference limited to 256 by Guard.Text.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
public sealed class FeatureUnavailableException(EffectiveFeatureState state) : InvalidOperationException
{
    public EffectiveFeatureState State { get; } = state;
}
public static class CapabilityAuthorization
{
    public static void TenantAdmin(TenantFeatureActor actor)
    {
        // Compares enum values by number, so any role numerically below ADMIN is rejected.
        if (actor.Role < PlatformRole.ADMIN) throw new UnauthorizedAccessException("ADMIN or OWNER required.");
        Guard.Text(actor.Reference, 256);
    }
    public static void PlatformAdmin(PlatformAdministrativeActor actor)
    {
        // Rejects numeric values cast to the enum that match no declared member.
        if (!Enum.IsDefined(actor.Type)) throw new UnauthorizedAccessException();
        Guard.Text(actor.Reference, 256);
    }
}
