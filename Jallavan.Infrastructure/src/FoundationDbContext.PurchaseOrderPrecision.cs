/*
 * Sets decimal precision on named properties of an entity type: one helper for quantities, one for
 * money.
 */
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Precision 18, scale 6 leaves 12 integer digits.
    /// </summary>
    private static void PoQty<T>(Microsoft.EntityFrameworkCore.ModelBuilder b, params string[] names) where T : class
    { foreach (var n in names) b.Entity<T>().Property(n).HasPrecision(18, 6); }
    /// <summary>
    /// Precision 19, scale 4 leaves 15 integer digits.
    /// </summary>
    private static void PoMoney<T>(Microsoft.EntityFrameworkCore.ModelBuilder b, params string[] names) where T : class
    { foreach (var n in names) b.Entity<T>().Property(n).HasPrecision(19, 4); }
}
