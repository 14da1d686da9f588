/*
 * Declares four platform roles and three administrative actor types.
 */
namespace Jallavan.Domain;

public enum PlatformRole { STAFF, MANAGER, ADMIN, OWNER }
public enum PlatformAdministrativeActorType { PLATFORM_ADMIN, SYSTEM, PILOT_ADMIN }
