/*
 * Carries one product's on-hand, reserved and available stock quantities as immutable values.
 */
namespace Jallavan.Application;

using Jallavan.Domain;

public sealed record WebAvailability(Guid ProductId, decimal OnHand, decimal Reserved, decimal Available);
