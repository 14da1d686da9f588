/*
 * Declares a menu entry: key, label, capability key and sort order.
 */
using Jallavan.Domain;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record MenuRouteDefinition(string Key, string Label, string CapabilityKey, int Order);
