/*
 * Models the shared catalog: canonical products, their barcodes, the sources that report data,
 * per-field observations from those sources, and one resolved canonical value per product field.
 * Observations and canonical attributes store every value as text, and ValueType says whether that
 * text holds text, a decimal or a boolean. Observations can only be created through typed
 * factories that bind each field to its allowed value type. Constructors and updaters validate
 * their inputs before assigning values and link records by copying the Ids of the objects passed
 * in.
 */
using System.Globalization;
namespace Jallavan.Domain;
public sealed class GlobalProduct : Entity
{
    public string CanonicalName { get; private set; } = ""; public string Unit { get; private set; } = ""; public long Version { get; private set; } = 1;
    private GlobalProduct() { }
    /// <summary>
    /// Confidence defaults to 0 and verification defaults to UNVERIFIED. The DRS and age flags stay
    /// null when no suggestion is given.
    /// </summary>
    public GlobalProduct(string canonicalName, decimal amount, string unit, string? brand = null, string? manufacturer = null, bool? drsSuggested = null, bool? ageRestrictionSuggested = null, decimal confidence = 0, VerificationState verification = VerificationState.UNVERIFIED)
    { CanonicalName = Guard.Text(canonicalName, 200); Amount = Positive(amount); Unit = Guard.Text(unit, 32); Brand = Guard.OptionalText(brand, 200); Manufacturer = Guard.OptionalText(manufacturer, 200); DrsSuggested = drsSuggested; AgeRestrictionSuggested = ageRestrictionSuggested; Confidence = ConfidenceValue(confidence); Verification = verification; }
    public decimal Amount { get; private set; } public string? Brand { get; private set; } public string? Manufacturer { get; private set; } public bool? DrsSuggested { get; private set; } public bool? AgeRestrictionSuggested { get; private set; } public decimal Confidence { get; private set; } public VerificationState Verification { get; private set; } public RecordStatus Status { get; private set; }
    /// <summary>
    /// Replaces every canonical field in one call with the same checks as the constructor, then
    /// calls Touch. A check that throws part-way leaves the earlier assignments in place.
    /// </summary>
    public void UpdateCanonical(string canonicalName,decimal amount,string unit,string? brand,string? manufacturer,bool? drsSuggested,bool? ageRestrictionSuggested,decimal confidence,VerificationState verification)
    { CanonicalName = Guard.Text(canonicalName,200); Amount=Positive(amount); Unit=Guard.Text(unit,32); Brand=Guard.OptionalText(brand,200); Manufacturer=Guard.OptionalText(manufacturer,200); DrsSuggested=drsSuggested; AgeRestrictionSuggested=ageRestrictionSuggested; Confidence=ConfidenceValue(confidence); Verification=verification; Touch(); }
    /// <summary>
    /// A positive amount with at most six decimals: 0.5 passes, while 0 or 0.0000001 throws.
    /// </summary>
    private static decimal Positive(decimal value) => value > 0 && decimal.Round(value, 6) == value ? value : throw new ArgumentOutOfRangeException(nameof(value));
    /// <summary>
    /// Accepts 0 through 1 inclusive.
    /// </summary>
    private static decimal ConfidenceValue(decimal value) => value is >= 0 and <= 1 ? value : throw new ArgumentOutOfRangeException(nameof(value));
}
public sealed class GlobalBarcode : Entity
{
    public string Value { get; private set; } = "";
    private GlobalBarcode() { }
    /// <summary>
    /// Enum.IsDefined rejects numeric casts that are not named BarcodeType members. The multiplier
    /// must be positive with at most six decimals, for example 12 for a case of twelve units.
    /// </summary>
    public GlobalBarcode(GlobalProduct product,string value,BarcodeType type=BarcodeType.UNIT,decimal multiplier=1)
    { if(!Enum.IsDefined(type)||multiplier<=0||decimal.Round(multiplier,6)!=multiplier) throw new ArgumentException("Invalid barcode."); GlobalProductId=product.Id;Value=Guard.Text(value,256);Type=type;Multiplier=multiplier; }
    public Guid GlobalProductId { get; private set; } public BarcodeType Type { get; private set; } public decimal Multiplier { get; private set; } public RecordStatus Status { get; private set; }
    public void Retire() { Status=RecordStatus.INACTIVE; Touch(); }
}
public sealed class GlobalDataSource : Entity
{
    public string Code { get; private set; } = ""; public string Name { get; private set; } = "";
    private GlobalDataSource() { }
    public GlobalDataSource(string code,string name) { Code=Guard.Text(code,64);Name=Guard.Text(name,200); }
    public RecordStatus Status { get; private set; }
    public void Retire() { Status=RecordStatus.INACTIVE; Touch(); }
}
public sealed class GlobalProductObservation : Entity
{
    public string Value { get; private set; } = ""; public string Provenance { get; private set; } = "";
    private GlobalProductObservation() { }
    /// <summary>
    /// Private, so creation goes through Text, Decimal or Boolean, which fix ValueType. Confidence
    /// must be in 0–1, and at least one supporting report is required.
    /// </summary>
    private GlobalProductObservation(GlobalProduct product,GlobalDataSource source,GlobalObservedField field,ObservationValueType valueType,string value,string provenance,decimal confidence,VerificationState verification,int supportCount,DateTimeOffset observedAt,bool isCompatibilitySentinel)
    { if(confidence<0||confidence>1||supportCount<1) throw new ArgumentOutOfRangeException(nameof(confidence)); GlobalProductId=product.Id;SourceId=source.Id;Field=field;ValueType=valueType;Value=Guard.Text(value,1000);Provenance=Guard.Text(provenance,500);Confidence=confidence;Verification=verification;SupportCount=supportCount;ObservedAt=Guard.Utc(observedAt);IsCompatibilitySentinel=isCompatibilitySentinel; }
    /// <summary>
    /// Text accepts any field except AMOUNT, DRS_APPLICABLE and AGE_RESTRICTED. Those three must go
    /// through the typed factories.
    /// </summary>
    public static GlobalProductObservation Text(GlobalProduct p,GlobalDataSource s,GlobalObservedField field,string value,string provenance,decimal confidence,VerificationState verification,int supportCount,DateTimeOffset observedAt,bool isCompatibilitySentinel=false)=> field is GlobalObservedField.AMOUNT or GlobalObservedField.DRS_APPLICABLE or GlobalObservedField.AGE_RESTRICTED ? throw new ArgumentException("Wrong value type.") : new(p,s,field,ObservationValueType.TEXT,value,provenance,confidence,verification,supportCount,observedAt,isCompatibilitySentinel);
    /// <summary>
    /// Only AMOUNT with a positive value is accepted. The value is written with the invariant
    /// culture, so 1.50m becomes "1.50" on any locale, and the decimal's scale is kept.
    /// </summary>
    public static GlobalProductObservation Decimal(GlobalProduct p,GlobalDataSource s,GlobalObservedField field,decimal value,string provenance,decimal confidence,VerificationState verification,int supportCount,DateTimeOffset observedAt,bool isCompatibilitySentinel=false)=> field!=GlobalObservedField.AMOUNT||value<=0 ? throw new ArgumentException("Wrong decimal observation.") : new(p,s,field,ObservationValueType.DECIMAL,value.ToString(CultureInfo.InvariantCulture),provenance,confidence,verification,supportCount,observedAt,isCompatibilitySentinel);
    /// <summary>
    /// Only the two flag fields are accepted, and they are stored as the literal strings "true" or
    /// "false".
    /// </summary>
    public static GlobalProductObservation Boolean(GlobalProduct p,GlobalDataSource s,GlobalObservedField field,bool value,string provenance,decimal confidence,VerificationState verification,int supportCount,DateTimeOffset observedAt,bool isCompatibilitySentinel=false)=> field is GlobalObservedField.DRS_APPLICABLE or GlobalObservedField.AGE_RESTRICTED ? new(p,s,field,ObservationValueType.BOOLEAN,value?"true":"false",provenance,confidence,verification,supportCount,observedAt,isCompatibilitySentinel) : throw new ArgumentException("Wrong boolean observation.");
    public Guid GlobalProductId { get; private set; } public Guid SourceId { get; private set; } public GlobalObservedField Field { get; private set; } public ObservationValueType ValueType { get; private set; } public decimal Confidence { get; private set; } public VerificationState Verification { get; private set; } public int SupportCount { get; private set; } public DateTimeOffset ObservedAt { get; private set; } public bool IsCompatibilitySentinel { get; private set; }
}
public sealed class GlobalCanonicalAttribute : Entity
{
    public string Value { get; private set; } = ""; public long Version { get; private set; } = 1;
    private GlobalCanonicalAttribute() { }
    /// <summary>
    /// Holds the resolved value for one product field. SupportCount must be at least 1, and
    /// confidence must be in 0–1.
    /// </summary>
    public GlobalCanonicalAttribute(GlobalProduct product,GlobalObservedField field,ObservationValueType valueType,string value,int supportCount,decimal confidence,VerificationState verification)
    { if(supportCount<1||confidence<0||confidence>1) throw new ArgumentOutOfRangeException(nameof(supportCount)); GlobalProductId=product.Id;Field=field;ValueType=valueType;Value=Guard.Text(value,1000);SupportCount=supportCount;Confidence=confidence;Verification=verification; }
    public Guid GlobalProductId { get; private set; } public GlobalObservedField Field { get; private set; } public ObservationValueType ValueType { get; private set; } public int SupportCount { get; private set; } public decimal Confidence { get; private set; } public VerificationState Verification { get; private set; }
    /// <summary>
    /// Overwrites the resolved value with the same bounds as the constructor and calls Touch. Field
    /// and GlobalProductId never change here.
    /// </summary>
    public void Resolve(ObservationValueType valueType,string value,int supportCount,decimal confidence,VerificationState verification) { if(supportCount<1||confidence<0||confidence>1) throw new ArgumentOutOfRangeException(nameof(supportCount)); ValueType=valueType;Value=Guard.Text(value,1000);SupportCount=supportCount;Confidence=confidence;Verification=verification;Touch(); }
}
