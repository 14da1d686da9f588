/*
 * Unit tests for the small validation helpers: text and scope guards, Money, inventory quantities,
 * lot expiry bands and capability keys. They pin the boundaries of each rule, such as length
 * limits, six-decimal precision, the day windows of the expiry bands and the key format. They also
 * pin the exact exception type each failure raises, because xUnit's Assert.Throws fails when a
 * derived type is thrown.
 */
using Jallavan.Domain;

namespace Jallavan.Tests.Domain;

public class GuardTests
{
    /// <summary>
    /// Null, empty, whitespace-only and a six-character value are all refused against a limit of
    /// five, so five is the longest length allowed.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("abcdef")]
    public void Text_refuses_blank_and_over_length(string? value) =>
        Assert.Throws<ArgumentException>(() => Guard.Text(value, 5));

    [Fact]
    public void OptionalText_passes_null_but_still_checks_given_text()
    {
        // Null passes through as null, but whitespace that is actually given is still refused
        // rather than turned into null.
        Assert.Null(Guard.OptionalText(null));
        Assert.Throws<ArgumentException>(() => Guard.OptionalText(" "));
    }

    [Fact]
    public void Scope_refuses_an_empty_expected_id_and_a_mismatch()
    {
        var id = Guid.NewGuid();
        Guard.Scope(id, id);
        // An empty expected id is refused even when the actual id matches it, so two empty ids
        // never count as the same scope.
        Assert.Throws<ArgumentException>(() => Guard.Scope(Guid.Empty, Guid.Empty));
        Assert.Throws<ArgumentException>(() => Guard.Scope(id, Guid.NewGuid()));
    }
}

public class MoneyTests
{
    [Fact]
    public void Amount_keeps_at_most_six_decimals()
    {
        // Six decimal places are kept exactly, while a seventh is refused rather than rounded.
        Assert.Equal(1.000001m, new Money(1.000001m, "HUF").Amount);
        Assert.Throws<ArgumentOutOfRangeException>(() => new Money(1.0000001m, "HUF"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("huf")]
    [InlineData("HU")]
    [InlineData("HUFF")]
    [InlineData("H1F")]
    public void Currency_must_be_three_uppercase_letters(string? currency) =>
        Assert.Throws<ArgumentException>(() => new Money(1m, currency!));

    [Fact]
    public void Addition_and_subtraction_need_one_currency()
    {
        // Adding or subtracting amounts in different currencies throws InvalidOperationException
        // instead of producing a result.
        Assert.Equal(new Money(15m, "HUF"), new Money(10m, "HUF") + new Money(5m, "HUF"));
        Assert.Equal(new Money(5m, "HUF"), new Money(10m, "HUF") - new Money(5m, "HUF"));
        Assert.Throws<InvalidOperationException>(() => new Money(10m, "HUF") + new Money(5m, "EUR"));
        Assert.Throws<InvalidOperationException>(() => new Money(10m, "HUF") - new Money(5m, "EUR"));
    }

    [Fact]
    public void Multiplication_that_leaves_six_decimals_throws_instead_of_rounding()
    {
        Assert.Equal(new Money(2.5m, "EUR"), new Money(1.25m, "EUR") * 2m);
        // 1.25 × 2 = 2.5 stays within six decimals and succeeds. 0.5 × 1.0000001 = 0.50000005 has
        // eight decimal places, so the product is refused instead of rounded.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Money(0.5m, "EUR") * 1.0000001m);
    }
}

public class InventoryQuantityTests
{
    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    public void ValidatePositive_refuses_zero_and_negative(int value) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => InventoryQuantity.ValidatePositive(value));

    [Fact]
    public void ValidateNonNegative_allows_zero_and_refuses_negative()
    {
        InventoryQuantity.ValidateNonNegative(0m);
        // The smallest negative value at six decimals, −0.000001, is already refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => InventoryQuantity.ValidateNonNegative(-0.000001m));
    }

    [Fact]
    public void More_than_six_decimals_is_refused_not_rounded()
    {
        InventoryQuantity.ValidatePositive(1.000001m);
        // A seventh decimal place is refused by both checks. This holds even for 0.0000001, which
        // would otherwise pass as non-negative.
        Assert.Throws<ArgumentException>(() => InventoryQuantity.ValidatePositive(1.0000001m));
        Assert.Throws<ArgumentException>(() => InventoryQuantity.ValidateNonNegative(0.0000001m));
    }
}

public class LotExpiryRulesTests
{
    /// <summary>
    /// A fixed reference day makes the day offsets in the band cases deterministic.
    /// </summary>
    static readonly DateOnly Today = new(2026, 3, 1);

    [Fact]
    public void An_item_expiring_today_is_not_yet_expired()
    {
        // A lot counts as expired only after its expiry day, not on the day itself.
        Assert.False(LotExpiryRules.IsExpired(Today, Today));
        Assert.True(LotExpiryRules.IsExpired(Today.AddDays(-1), Today));
    }

    [Theory]
    [InlineData(-1, ExpiryWarningBand.EXPIRED)]
    [InlineData(0, ExpiryWarningBand.RED)]
    [InlineData(14, ExpiryWarningBand.RED)]
    [InlineData(15, ExpiryWarningBand.ORANGE)]
    [InlineData(30, ExpiryWarningBand.ORANGE)]
    [InlineData(31, ExpiryWarningBand.NONE)]
    public void Band_follows_days_to_expiry_with_default_windows(int days, ExpiryWarningBand band) =>
        Assert.Equal(band, LotExpiryRules.Band(Today.AddDays(days), Today));

    /// <summary>
    /// A critical window larger than the warning window (14 against 10) is refused, and so is a
    /// negative one (−1).
    /// </summary>
    [Theory]
    [InlineData(10, 14)]
    [InlineData(30, -1)]
    public void Band_refuses_a_critical_window_outside_the_warning_window(int warning, int critical) =>
        Assert.Throws<ArgumentException>(() => LotExpiryRules.Band(Today, Today, warning, critical));
}

public class CapabilityKeyRulesTests
{
    [Fact]
    public void A_canonical_key_is_returned_unchanged() =>
        Assert.Equal("POS_SALE_2", CapabilityKeyRules.Required("POS_SALE_2"));

    [Theory]
    [InlineData("")]
    [InlineData("pos_sale")]
    [InlineData("Pos")]
    [InlineData("1POS")]
    [InlineData("_POS")]
    [InlineData("POS-SALE")]
    [InlineData("ÁRAZÁS")]
    public void Non_canonical_keys_are_refused(string key) =>
        Assert.Throws<ArgumentException>(() => CapabilityKeyRules.Required(key));

    /// <summary>
    /// 81 characters are refused, so a key may have at most 80.
    /// </summary>
    [Fact]
    public void Keys_over_80_characters_are_refused() =>
        Assert.Throws<ArgumentException>(() => CapabilityKeyRules.Required(new string('A', 81)));
}
