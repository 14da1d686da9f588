/*
 * Sets decimal precision and scale on entity properties in the model: quantities get 18 digits
 * with 6 after the point, money 28 with 14.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Applies the quantity setting to each named property of entity T in turn.
    /// </summary>
    private static void Quantities<T>(ModelBuilder b, params string[] names) where T : class
    { foreach (var n in names) b.Entity<T>().Property(n).HasPrecision(18, 6); }
    private static void Money<T>(ModelBuilder b, params string[] names) where T : class
    { foreach (var n in names) b.Entity<T>().Property(n).HasPrecision(28, 14); }
    /// <summary>
    /// The same precisions for one property: an amount (28, 14) or a quantity (18, 6).
    /// </summary>
    private static void Money(PropertyBuilder property) => property.HasPrecision(28, 14);
    /// <summary>
    /// Takes an already-selected property rather than a name.
    /// </summary>
    private static void Quantity(PropertyBuilder property) => property.HasPrecision(18, 6);
}
