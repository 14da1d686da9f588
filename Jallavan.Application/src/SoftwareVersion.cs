using System.Globalization;

namespace Jallavan.Application;

/// <summary>
/// A release version of two to four dot-separated numbers, such as 2026.11.11.10. Build metadata
/// after '+' is ignored; any other form throws. Missing parts compare as zero, so 1.2 equals 1.2.0.
/// </summary>
public sealed record SoftwareVersion(int Major, int Minor, int Build, int Revision) : IComparable<SoftwareVersion>
{
    public static SoftwareVersion Parse(string value)
    {
        var parts = (value ?? "").Split('+')[0].Split('.');
        var numbers = new int[4];
        if (parts.Length is < 2 or > 4) throw new ArgumentException("SOFTWARE_VERSION_INVALID");
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                throw new ArgumentException("SOFTWARE_VERSION_INVALID");
        return new(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    public int CompareTo(SoftwareVersion? other) => other is null ? 1
        : (Major, Minor, Build, Revision).CompareTo((other.Major, other.Minor, other.Build, other.Revision));
}
