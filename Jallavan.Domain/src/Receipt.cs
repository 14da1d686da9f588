/*
 * Builds sale receipts and the print jobs that deliver them. ReceiptStoreConfiguration holds a
 * store's legal header, and ReceiptNumberSequence keeps a per-store, per-day counter. Receipt
 * copies sale, payment, header and terminal values into its own fields, either from live entities
 * in its constructor or from plain strings in RestoreOffline, then checks that its totals
 * reconcile. PrinterTarget names a store printer, optionally pinned to one terminal, and PrintJob
 * moves a receipt through a leased claim: a worker calls Claim, then Complete or Fail before the
 * lease ends, or ExpireClaim is called once it has ended.
 */
namespace Jallavan.Domain;
public sealed class ReceiptStoreConfiguration:Entity{
 private ReceiptStoreConfiguration(){}
 /// <summary>
 /// Guard.Scope compares the tenant's id with the store's tenant id before anything is stored; the
 /// other values go through the same Set path that Update uses, and locale falls back to hu-HU when
 /// omitted.
 /// </summary>
 public ReceiptStoreConfiguration(Tenant tenant,Store store,string storeCode,string legalBusinessName,string storeDisplayName,string address,string taxNumber,string locale="hu-HU",string? companyRegistration=null,string? contact=null){Guard.Scope(tenant.Id,store.TenantId);TenantId=tenant.Id;StoreId=store.Id;Set(storeCode,legalBusinessName,storeDisplayName,address,taxNumber,locale,companyRegistration,contact);}
 /// <summary>
 /// SetFooter measures length before trimming, so the 4000 limit applies to the raw text; newline,
 /// carriage return and tab are allowed, other control characters are rejected. The trimmed footer
 /// is what a new Receipt uses for its opening-hours snapshot when no explicit value is given.
 /// </summary>
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public string StoreCode{get;private set;}="";public string LegalBusinessName{get;private set;}="";public string StoreDisplayName{get;private set;}="";public string Address{get;private set;}="";public string TaxNumber{get;private set;}="";public string Locale{get;private set;}="";public string? CompanyRegistration{get;private set;}public string? Contact{get;private set;}public string? FooterText{get;private set;}public void SetFooter(string footer){if(footer.Length>4000||footer.Any(c=>char.IsControl(c)&&c is not('\n' or '\r' or '\t')))throw new ArgumentException("RECEIPT_FOOTER_INVALID");FooterText=footer.Trim();Touch();}
 public long Version{get;private set;}=1;public void Update(string storeCode,string legalBusinessName,string storeDisplayName,string address,string taxNumber,string locale,string? companyRegistration=null,string? contact=null){Set(storeCode,legalBusinessName,storeDisplayName,address,taxNumber,locale,companyRegistration,contact);Touch();}
 /// <summary>
 /// The store code is trimmed and upper-cased before it is checked, so " ab-1 " is stored as
 /// "AB-1", while "a" fails the two-character minimum and "AB.1" fails on the dot. The text limits
 /// here match the ones RestoreOffline applies to the same snapshot fields.
 /// </summary>
 private void Set(string storeCode,string legalBusinessName,string storeDisplayName,string address,string taxNumber,string locale,string? companyRegistration,string? contact){var code=Guard.Text(storeCode.Trim().ToUpperInvariant(),16);if(code.Length<2||code.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not '-' and not '_'))throw new ArgumentException("StoreCode must contain 2-16 ASCII letters, digits, '-' or '_'.");StoreCode=code;LegalBusinessName=Guard.Text(legalBusinessName,256);StoreDisplayName=Guard.Text(storeDisplayName,256);Address=Guard.Text(address,2000);TaxNumber=Guard.Text(taxNumber,100);Locale=Guard.Text(locale,35);CompanyRegistration=Guard.OptionalText(companyRegistration,100);Contact=Guard.OptionalText(contact,500);}
}
/// <summary>
/// One counter per tenant, store and local date, starting at zero so the first Next returns 1 and
/// each later call returns one more; reaching long.MaxValue throws instead of letting the increment
/// wrap. Receipt receives its receipt number already as a string.
/// </summary>
public sealed class ReceiptNumberSequence:Entity{private ReceiptNumberSequence(){}public ReceiptNumberSequence(Guid tenantId,Guid storeId,DateOnly localDate){if(tenantId==Guid.Empty||storeId==Guid.Empty)throw new ArgumentException("Receipt sequence scope required.");TenantId=tenantId;StoreId=storeId;LocalDate=localDate;}public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public DateOnly LocalDate{get;private set;}public long LastValue{get;private set;}public long Next(){if(LastValue==long.MaxValue)throw new InvalidOperationException("Receipt number sequence exhausted.");LastValue++;Touch();return LastValue;}}
/// <summary>
/// Every field is set once at creation and the class has no mutators, so a receipt keeps the
/// header, terminal, payment and totals it was built with even if those sources change afterwards.
/// </summary>
public sealed class Receipt:Entity{
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid TerminalId{get;private set;}public Guid SaleId{get;private set;}public Guid OperationId{get;private set;}
 public string ReceiptNumber{get;private set;}="";public string ProtectedLookupToken{get;private set;}="";public string LookupTokenHash{get;private set;}="";public string SaleReferenceSnapshot{get;private set;}="";public string StoreTimeZoneIdSnapshot{get;private set;}="";public string StoreCodeSnapshot{get;private set;}="";public string LegalBusinessNameSnapshot{get;private set;}="";public string StoreDisplayNameSnapshot{get;private set;}="";public string AddressSnapshot{get;private set;}="";public string TerminalCodeSnapshot{get;private set;}="";public string TerminalNameSnapshot{get;private set;}="";public string TaxNumberSnapshot{get;private set;}="";public string LocaleSnapshot{get;private set;}="";public string? CompanyRegistrationSnapshot{get;private set;}public string? ContactSnapshot{get;private set;}public string? OpeningHoursSnapshot{get;private set;}public string? OperatorReferenceSnapshot{get;private set;}public PaymentMethod PaymentMethodSnapshot{get;private set;}public decimal PaymentAmountSnapshot{get;private set;}public string Currency{get;private set;}="";
 /// <summary>
 /// These amounts form one chain checked by ValidateTotals: base minus the three discounts gives
 /// merchandise payable, adding the DRS total gives the calculated total, and adding the rounding
 /// adjustment gives the final payable total.
 /// </summary>
 public decimal BaseMerchandiseTotal{get;private set;}public decimal LineDiscountTotal{get;private set;}public decimal PromotionDiscountTotal{get;private set;}public decimal CartDiscountTotal{get;private set;}public decimal MerchandisePayableTotal{get;private set;}public decimal DrsTotal{get;private set;}public decimal CalculatedTotal{get;private set;}public decimal RoundingAdjustment{get;private set;}public decimal FinalPayableTotal{get;private set;}public DateTimeOffset OccurredAtUtc{get;private set;}public DateTime LocalOccurrenceSnapshot{get;private set;}public DateTimeOffset MaterializedAt{get;private set;}
 private Receipt(){}
 public Receipt(Sale sale,Payment payment,ReceiptStoreConfiguration config,Terminal terminal,string receiptNumber,string protectedLookupToken,string lookupTokenHash,Guid operationId,DateTimeOffset createdAt,string storeTimeZoneId,DateTime localOccurrence,string? openingHoursSnapshot=null){
   Guard.Scope(sale.TenantId,payment.TenantId);Guard.Scope(sale.TenantId,config.TenantId);
   // All of these checks run before any field is assigned and share one message: the sale must be
   // committed; the payment must be completed, tied to this sale and equal to its final total in
   // the same currency; the configuration and terminal must belong to the sale's store; and the
   // terminal must be the one recorded on the sale.
   if(sale.Status!=SaleStatus.COMMITTED||payment.SaleId!=sale.Id||payment.Status!=PaymentStatus.COMPLETED||payment.SettlementAmount!=sale.FinalPayableTotal||payment.Currency!=sale.Currency||config.StoreId!=sale.StoreId||terminal.TenantId!=sale.TenantId||terminal.StoreId!=sale.StoreId||terminal.Id!=sale.TerminalId||operationId==Guid.Empty)throw new InvalidOperationException("Receipt source is invalid.");
   // localOccurrence is stored with Unspecified kind, so it carries no UTC or machine-local
   // meaning and is read together with the stored time-zone id; an explicit opening-hours snapshot
   // takes precedence over the configured footer.
   TenantId=sale.TenantId;StoreId=sale.StoreId;TerminalId=sale.TerminalId;SaleId=sale.Id;OperationId=operationId;ReceiptNumber=Guard.Text(receiptNumber,100);ProtectedLookupToken=Guard.Text(protectedLookupToken,512);LookupTokenHash=Guard.Text(lookupTokenHash,64);SaleReferenceSnapshot=sale.Reference;OccurredAtUtc=sale.OccurredAt;StoreTimeZoneIdSnapshot=Guard.Text(storeTimeZoneId,100);LocalOccurrenceSnapshot=DateTime.SpecifyKind(localOccurrence,DateTimeKind.Unspecified);StoreCodeSnapshot=config.StoreCode;LegalBusinessNameSnapshot=config.LegalBusinessName;StoreDisplayNameSnapshot=config.StoreDisplayName;AddressSnapshot=config.Address;TerminalCodeSnapshot=terminal.Code;TerminalNameSnapshot=terminal.Name;TaxNumberSnapshot=config.TaxNumber;LocaleSnapshot=config.Locale;CompanyRegistrationSnapshot=config.CompanyRegistration;ContactSnapshot=config.Contact;OpeningHoursSnapshot=openingHoursSnapshot??config.FooterText;OperatorReferenceSnapshot=sale.OperatorReference;PaymentMethodSnapshot=payment.Method;PaymentAmountSnapshot=payment.SettlementAmount;Currency=sale.Currency;BaseMerchandiseTotal=sale.BaseMerchandiseTotal;LineDiscountTotal=sale.LineDiscountTotal;PromotionDiscountTotal=sale.PromotionDiscountTotal;CartDiscountTotal=sale.CartDiscountTotal;MerchandisePayableTotal=sale.MerchandisePayableTotal;DrsTotal=sale.DrsTotal;CalculatedTotal=sale.CalculatedTotal;RoundingAdjustment=sale.RoundingAdjustment;FinalPayableTotal=sale.FinalPayableTotal;MaterializedAt=Guard.Utc(createdAt);
   // Runs last because it reads the copied snapshot fields rather than the sale.
   ValidateTotals();
 }
 /// <summary>
 /// Rebuilds a receipt with a caller-supplied id from raw header and terminal strings instead of
 /// configuration and terminal entities, using the private constructor and an object initializer.
 /// openingHours is length-checked through Guard.OptionalText and stored trimmed. The built object
 /// goes through the same ValidateTotals check as the live constructor.
 /// </summary>
 public static Receipt RestoreOffline(Guid id,Sale sale,Payment payment,string receiptNumber,string protectedLookupToken,string lookupTokenHash,Guid operationId,DateTimeOffset materializedAt,string storeTimeZoneId,DateTime localOccurrence,string storeCode,string legalBusinessName,string storeDisplayName,string address,string terminalCode,string terminalName,string taxNumber,string locale,string? companyRegistration,string? contact,string? openingHours){
   // Card, cash, voucher and transfer payments are accepted here (a pushed TRANSFER sale too), and the sale and payment statuses are
   // not checked.
   if(id==Guid.Empty||payment.SaleId!=sale.Id||payment.Method is not(PaymentMethod.CARD or PaymentMethod.CASH or PaymentMethod.VOUCHER or PaymentMethod.TRANSFER)||payment.SettlementAmount!=sale.FinalPayableTotal)throw new InvalidOperationException("Offline Receipt source is invalid.");Guard.OptionalText(openingHours,4000);var receipt=new Receipt{Id=id,TenantId=sale.TenantId,StoreId=sale.StoreId,TerminalId=sale.TerminalId,SaleId=sale.Id,OperationId=operationId,ReceiptNumber=Guard.Text(receiptNumber,100),ProtectedLookupToken=Guard.Text(protectedLookupToken,512),LookupTokenHash=Guard.Text(lookupTokenHash,64),SaleReferenceSnapshot=sale.Reference,OccurredAtUtc=sale.OccurredAt,StoreTimeZoneIdSnapshot=Guard.Text(storeTimeZoneId,100),LocalOccurrenceSnapshot=DateTime.SpecifyKind(localOccurrence,DateTimeKind.Unspecified),StoreCodeSnapshot=Guard.Text(storeCode,16),LegalBusinessNameSnapshot=Guard.Text(legalBusinessName,256),StoreDisplayNameSnapshot=Guard.Text(storeDisplayName,256),AddressSnapshot=Guard.Text(address,2000),TerminalCodeSnapshot=Guard.Text(terminalCode,64),TerminalNameSnapshot=Guard.Text(terminalName,256),TaxNumberSnapshot=Guard.Text(taxNumber,100),LocaleSnapshot=Guard.Text(locale,35),CompanyRegistrationSnapshot=Guard.OptionalText(companyRegistration,100),ContactSnapshot=Guard.OptionalText(contact,500),OpeningHoursSnapshot=openingHours?.Trim(),OperatorReferenceSnapshot=sale.OperatorReference,PaymentMethodSnapshot=payment.Method,PaymentAmountSnapshot=payment.SettlementAmount,Currency=sale.Currency,BaseMerchandiseTotal=sale.BaseMerchandiseTotal,LineDiscountTotal=sale.LineDiscountTotal,PromotionDiscountTotal=sale.PromotionDiscountTotal,CartDiscountTotal=sale.CartDiscountTotal,MerchandisePayableTotal=sale.MerchandisePayableTotal,DrsTotal=sale.DrsTotal,CalculatedTotal=sale.CalculatedTotal,RoundingAdjustment=sale.RoundingAdjustment,FinalPayableTotal=sale.FinalPayableTotal,MaterializedAt=Guard.Utc(materializedAt)};receipt.ValidateTotals();return receipt;}
 /// <summary>
 /// Comparison is exact decimal equality with no tolerance. Example: base 1000 minus discounts of
 /// 50, 20 and 30 gives 900; adding 52 DRS gives 952; a rounding adjustment of -2 gives 950 final,
 /// and the payment snapshot must be exactly 950.
 /// </summary>
 private void ValidateTotals(){if(BaseMerchandiseTotal-LineDiscountTotal-PromotionDiscountTotal-CartDiscountTotal!=MerchandisePayableTotal||MerchandisePayableTotal+DrsTotal!=CalculatedTotal||CalculatedTotal+RoundingAdjustment!=FinalPayableTotal||PaymentAmountSnapshot!=FinalPayableTotal)throw new InvalidOperationException("Receipt totals do not reconcile.");}
}
/// <summary>
/// Audit entry for one action on a receipt: it copies the receipt's tenant, store and sale ids and
/// only reads the receipt; the operation id must be non-empty.
/// </summary>
public sealed class ReceiptMutation:Entity{private ReceiptMutation(){}public ReceiptMutation(Receipt receipt,Guid operationId,ReceiptMutationKind kind,string actor,string evidence){if(operationId==Guid.Empty)throw new ArgumentException("Operation ID required.");TenantId=receipt.TenantId;StoreId=receipt.StoreId;ReceiptId=receipt.Id;SaleId=receipt.SaleId;OperationId=operationId;Kind=kind;Actor=Guard.Text(actor,200);Evidence=Guard.Text(evidence,2000);}public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ReceiptId{get;private set;}public Guid SaleId{get;private set;}public Guid OperationId{get;private set;}public ReceiptMutationKind Kind{get;private set;}public string Actor{get;private set;}="";public string Evidence{get;private set;}="";}
/// <summary>
/// A target belongs to one store and may be pinned to a terminal, which must share its tenant and
/// store; a new target starts enabled.
/// </summary>
public sealed class PrinterTarget:Entity{private PrinterTarget(){}public PrinterTarget(Tenant tenant,Store store,PrinterRole role,string targetReference,Terminal? terminal=null,string?configurationMetadata=null){Guard.Scope(tenant.Id,store.TenantId);if(terminal!=null&&(terminal.TenantId!=tenant.Id||terminal.StoreId!=store.Id))throw new ArgumentException("Printer target Terminal scope mismatch.");TenantId=tenant.Id;StoreId=store.Id;TerminalId=terminal?.Id;Role=role;TargetReference=Guard.Text(targetReference,500);ConfigurationMetadata=Guard.OptionalText(configurationMetadata,2000);}
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid?TerminalId{get;private set;}public PrinterRole Role{get;private set;}public string TargetReference{get;private set;}="";public string?ConfigurationMetadata{get;private set;}public bool Enabled{get;private set;}=true;public long Version{get;private set;}=1;
 /// <summary>
 /// Enable and Disable return early without Touch when the state already matches, while
 /// UpdateReference always calls Touch.
 /// </summary>
 public void Disable(){if(!Enabled)return;Enabled=false;Touch();}public void Enable(){if(Enabled)return;Enabled=true;Touch();}public void UpdateReference(string targetReference,string?configurationMetadata=null){TargetReference=Guard.Text(targetReference,500);ConfigurationMetadata=Guard.OptionalText(configurationMetadata,2000);Touch();}
}
/// <summary>
/// A supplied target must be an enabled receipt printer in the receipt's tenant and store. Without
/// one, the job starts FAILED with NO_RECEIPT_PRINTER_TARGET and FailedAt equal to RequestedAt,
/// which Claim still accepts later once a target exists.
/// </summary>
public sealed class PrintJob:Entity{private PrintJob(){}public PrintJob(Receipt receipt,PrinterTarget?target,PrintJobType type,Guid operationId,DateTimeOffset requestedAt,string actor,string?reason=null){if(operationId==Guid.Empty)throw new ArgumentException("Operation ID required.");if(target!=null&&(target.TenantId!=receipt.TenantId||target.StoreId!=receipt.StoreId||target.Role!=PrinterRole.RECEIPT_PRINTER||!target.Enabled))throw new ArgumentException("Printer target scope/role mismatch.");TenantId=receipt.TenantId;StoreId=receipt.StoreId;TerminalId=receipt.TerminalId;ReceiptId=receipt.Id;Type=type;OperationId=operationId;RequestedAt=Guard.Utc(requestedAt);Actor=Guard.Text(actor,200);Reason=Guard.OptionalText(reason,1000);IsReprint=type==PrintJobType.REPRINT_RECEIPT;InitialTargetId=target?.Id;InitialTargetReferenceSnapshot=target?.TargetReference;State=target==null?PrintJobState.FAILED:PrintJobState.PENDING;LastError=target==null?"NO_RECEIPT_PRINTER_TARGET":null;FailedAt=target==null?RequestedAt:null;}
 /// <summary>
 /// The Initial target fields are fixed at construction, while the Current ones are overwritten by
 /// each Claim and kept after the claim ends, so they show the last printer tried.
 /// </summary>
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid TerminalId{get;private set;}public Guid ReceiptId{get;private set;}public PrintJobType Type{get;private set;}public PrintJobState State{get;private set;}public Guid OperationId{get;private set;}public bool IsReprint{get;private set;}public Guid?InitialTargetId{get;private set;}public string? InitialTargetReferenceSnapshot{get;private set;}public Guid? CurrentTargetId{get;private set;}public string? CurrentTargetReferenceSnapshot{get;private set;}public string ?Reason{get;private set;}public int AttemptCount{get;private set;}public string Actor{get;private set;}="";public string ?CurrentClaimant{get;private set;}public DateTimeOffset ?ClaimedAt{get;private set;}public DateTimeOffset ?LeaseExpiresAt{get;private set;}public DateTimeOffset RequestedAt{get;private set;}public DateTimeOffset ?CompletedAt{get;private set;}public DateTimeOffset ?FailedAt{get;private set;}public string?LastError{get;private set;}public long Version{get;private set;}=1;
 /// <summary>
 /// COMPLETED, CANCELLED and PROCESSING jobs are refused, so a stalled claim must go through
 /// ExpireClaim first. The state, target and lease checks run before any field changes. A target
 /// pinned to another terminal is refused for an original print but accepted for a reprint.
 /// Example: now 10:00 with a 2-minute lease sets LeaseExpiresAt to 10:02 and returns the new
 /// attempt count.
 /// </summary>
 public int Claim(PrinterTarget target,string claimant,DateTimeOffset now,TimeSpan lease){if(State is PrintJobState.COMPLETED or PrintJobState.CANCELLED||State==PrintJobState.PROCESSING)throw new InvalidOperationException("Print Job is not claimable.");if(target.TenantId!=TenantId||target.StoreId!=StoreId||target.Role!=PrinterRole.RECEIPT_PRINTER||!target.Enabled||!IsReprint&&target.TerminalId is not null&&target.TerminalId!=TerminalId)throw new UnauthorizedAccessException("Printer target scope/role mismatch.");if(lease<=TimeSpan.Zero||lease>TimeSpan.FromDays(1))throw new ArgumentOutOfRangeException(nameof(lease));AttemptCount++;State=PrintJobState.PROCESSING;CurrentTargetId=target.Id;CurrentTargetReferenceSnapshot=target.TargetReference;CurrentClaimant=Guard.Text(claimant,200);ClaimedAt=Guard.Utc(now);LeaseExpiresAt=Guard.Utc(now).Add(lease);LastError=null;FailedAt=null;Touch();return AttemptCount;}
 /// <summary>
 /// Only a PROCESSING job whose lease end has been reached can expire; at exactly 10:02 on a lease
 /// ending 10:02, both this and the claimant's Complete or Fail are accepted. Clearing the claimant
 /// lets a new Claim follow.
 /// </summary>
 public void ExpireClaim(DateTimeOffset now){var at=Guard.Utc(now);if(State!=PrintJobState.PROCESSING||LeaseExpiresAt is null||at<LeaseExpiresAt)throw new InvalidOperationException("Claim has not expired.");State=PrintJobState.FAILED;FailedAt=at;LastError="CLAIM_LEASE_EXPIRED";ClearClaim();Touch();}
 /// <summary>
 /// Marks the job failed for lack of a target without counting an attempt; it refuses while a claim
 /// is running and once the job is completed or cancelled.
 /// </summary>
 public void RejectNoTarget(DateTimeOffset now){if(State is PrintJobState.PROCESSING or PrintJobState.COMPLETED or PrintJobState.CANCELLED)throw new InvalidOperationException("Print Job cannot reject a target now.");State=PrintJobState.FAILED;FailedAt=Guard.Utc(now);LastError="NO_RECEIPT_PRINTER_TARGET";Touch();}
 /// <summary>
 /// Both require the caller to be the current claimant within its lease; Complete at 10:03 on a
 /// lease ending 10:02 is refused and the job stays PROCESSING until ExpireClaim. A failed job can
 /// be claimed again, a completed one cannot.
 /// </summary>
 public void Complete(string claimant,DateTimeOffset now){ValidateClaim(claimant,now);State=PrintJobState.COMPLETED;CompletedAt=Guard.Utc(now);LastError=null;ClearClaim();Touch();}public void Fail(string claimant,DateTimeOffset now,string error){ValidateClaim(claimant,now);State=PrintJobState.FAILED;FailedAt=Guard.Utc(now);LastError=Guard.Text(error,2000);ClearClaim();Touch();}
 /// <summary>
 /// Claimant names are compared with ordinal string equality. ClearClaim drops only the claimant
 /// and lease times, leaving the current target fields in place.
 /// </summary>
 private void ValidateClaim(string claimant,DateTimeOffset now){var at=Guard.Utc(now);if(State!=PrintJobState.PROCESSING||CurrentClaimant!=claimant||LeaseExpiresAt is null||at>LeaseExpiresAt)throw new InvalidOperationException("Active print claim required.");}private void ClearClaim(){CurrentClaimant=null;ClaimedAt=null;LeaseExpiresAt=null;}
}
