/*
 * Defines validated pricing configuration: tax classes per country, time-bounded tax rates,
 * deposit-return (DRS) fees per market and currency, and payment rounding rules. Each public
 * constructor checks its inputs and throws ArgumentException before assigning any field. The
 * private parameterless constructors leave values at their defaults. TaxRate keeps only the Id of
 * the TaxClass it is given.
 */
namespace Jallavan.Domain;
public sealed class TaxClass : Entity
{
    public string Country { get; private set; } = ""; public string Code { get; private set; } = ""; public string Name { get; private set; } = "";
    private TaxClass() { }
    /// <summary>
    /// Country must be exactly two characters, each in A–Z, so "DE" passes while "de" or "DEU"
    /// throws.
    /// </summary>
    public TaxClass(string country, string code, string name)
    { if (country.Length != 2 || country.Any(c => c is < 'A' or > 'Z')) throw new ArgumentException("Use uppercase country code."); Country = country; Code = Guard.Text(code, 64); Name = Guard.Text(name, 200); }
    public RecordStatus Status { get; private set; }
}
public sealed class TaxRate : Entity
{
    private TaxRate() { }
    /// <summary>
    /// Rate is a fraction from 0 to 1 inclusive with at most six decimals, so 0.19 passes and
    /// 0.1234567 throws. A null validUntil makes the lifted comparison false, which gives an
    /// open-ended window. An end equal to or before the start throws.
    /// </summary>
    public TaxRate(TaxClass taxClass, decimal rate, DateTimeOffset validFrom, DateTimeOffset? validUntil = null)
    { if (rate < 0 || rate > 1 || decimal.Round(rate, 6) != rate || validUntil <= validFrom) throw new ArgumentException("Invalid tax rate/window."); TaxClassId = taxClass.Id; Rate = rate; ValidFrom = Guard.Utc(validFrom); ValidUntil = validUntil.HasValue ? Guard.Utc(validUntil.Value) : null; }
    public Guid TaxClassId { get; private set; } public decimal Rate { get; private set; } public DateTimeOffset ValidFrom { get; private set; } public DateTimeOffset? ValidUntil { get; private set; }
}
public sealed class DrsConfiguration : Entity
{
    public string Market { get; private set; } = ""; public string Currency { get; private set; } = ""; public string Code { get; private set; } = "";
    private DrsConfiguration() { }
    /// <summary>
    /// Length checks run before the character checks, so a wrong-length code gets the first
    /// message. The fee may be zero but may have at most four decimals. validUntil follows the same
    /// open-ended rule as TaxRate.
    /// </summary>
    public DrsConfiguration(string market, string currency, string code, decimal feeAmount, DateTimeOffset validFrom, DateTimeOffset? validUntil = null)
    { if (market.Length != 2 || currency.Length != 3 || feeAmount < 0 || decimal.Round(feeAmount, 4) != feeAmount || validUntil <= validFrom) throw new ArgumentException("Invalid DRS configuration."); if (market.Any(c => c is < 'A' or > 'Z') || currency.Any(c => c is < 'A' or > 'Z')) throw new ArgumentException("Use uppercase market/currency codes."); Market = market; Currency = currency; Code = Guard.Text(code, 64); FeeAmount = feeAmount; ValidFrom = Guard.Utc(validFrom); ValidUntil = validUntil.HasValue ? Guard.Utc(validUntil.Value) : null; }
    public decimal FeeAmount { get; private set; } public DateTimeOffset ValidFrom { get; private set; } public DateTimeOffset? ValidUntil { get; private set; }
    public RecordStatus Status { get; private set; }
}
public sealed class PaymentRoundingRule : Entity
{
    public string Market { get; private set; } = ""; public string Currency { get; private set; } = "";
    private PaymentRoundingRule() { }
    /// <summary>
    /// The increment must be exactly representable with decimalPlaces (0 to 4). An increment of
    /// 0.05 with 2 places passes, but with 1 place it rounds away from 0.05 and throws.
    /// </summary>
    public PaymentRoundingRule(string market, string currency, decimal increment, int decimalPlaces, RoundingApplicability applicability)
    { if (market.Length != 2 || currency.Length != 3 || increment <= 0 || decimalPlaces is < 0 or > 4 || decimal.Round(increment, decimalPlaces) != increment) throw new ArgumentException("Invalid rounding rule."); if (market.Any(c => c is < 'A' or > 'Z') || currency.Any(c => c is < 'A' or > 'Z')) throw new ArgumentException("Use uppercase market/currency codes."); Market = market; Currency = currency; Increment = increment; DecimalPlaces = decimalPlaces; Applicability = applicability; }
    public decimal Increment { get; private set; } public int DecimalPlaces { get; private set; } public RoundingApplicability Applicability { get; private set; }
    public RecordStatus Status { get; private set; }
}
