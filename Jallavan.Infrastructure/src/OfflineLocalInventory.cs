/*
 * Holds a product's offline stock quantity with its version and revision counters.
 */
namespace Jallavan.Infrastructure;
using Jallavan.Application;
using Jallavan.Domain;
public sealed record OfflineLocalInventory(Guid ProductId, decimal Quantity, long Version, long Revision);
