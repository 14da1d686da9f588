using Microsoft.EntityFrameworkCore;
using Jallavan.Domain.Entities;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Precision 18 with scale 6 leaves 12 integer digits for stored quantities; each name must
    /// match a mapped property of T.
    /// </summary>
    private static void Quantities<T>(ModelBuilder b, params string[] names) where T : class
    { foreach (var n in names) b.Entity<T>().Property(n).HasPrecision(18, 6); }
    /// <summary>
    /// Scale 14 of 28 leaves 14 integer digits for amounts.
    /// </summary>
    private static void Money<T>(ModelBuilder b, params string[] names) where T : class
    { foreach (var n in names) b.Entity<T>().Property(n).HasPrecision(28, 14); }
}
