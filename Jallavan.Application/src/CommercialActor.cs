/*
 * Pairs an actor's reference string with its platform role as an immutable value record.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record CommercialActor(string Reference, PlatformRole Role);
