/*
 * Immutable record pairing an administrative actor's reference string with its actor type.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record PlatformAdministrativeActor(
    string Reference,
    PlatformAdministrativeActorType Type);
