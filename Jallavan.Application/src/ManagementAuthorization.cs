/*
 * Role gates for management actions; each throws UnauthorizedAccessException when the actor's
 * reference is blank or its role ranks below the required one.
 */
using System.Net.Mail;
using System.Security.Cryptography;

namespace Jallavan.Application;

public static class ManagementAuthorization
{
    public static void RequireStaff(ManagementActor actor)
    {
        // Roles are compared by their enum integer value, so any role numbered at least STAFF
        // passes.
        if (string.IsNullOrWhiteSpace(actor.Reference) || (int)actor.Role < (int)Jallavan.Domain.PlatformRole.STAFF) throw new UnauthorizedAccessException("Staff role required.");
    }

    public static void RequireManager(ManagementActor actor)
    {
        // The staff check runs first, so a blank reference fails with the staff message even when
        // the role is manager.
        RequireStaff(actor);
        if ((int)actor.Role < (int)Jallavan.Domain.PlatformRole.MANAGER) throw new UnauthorizedAccessException("Manager role required.");
    }
}
