/*
 * Immutable record pairing a feature actor's reference string with its platform role.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record TenantFeatureActor(
    string Reference,
    PlatformRole Role);
